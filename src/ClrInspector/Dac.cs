using System;
using System.Xml.XPath;

using UnmanagedInspector;


namespace ClrInspector
{
    public partial class Dac : IDisposable
    {
        /// <summary>
        /// Returns a new manager each call; snapshots are not shared between calls.
        /// </summary>
        public ThreadStackManager ConstructThreadStacks()
        {
            ThreadStackManager tsm = null;

            tsm = new ThreadStackManager();

            tsm.CreateThreadStacks();

            return tsm;
        }

        /// <summary>
        /// Only managed cleanup runs here; with disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeClrInterfaces();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

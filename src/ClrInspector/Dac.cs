/*
 * Opens the runtime's data access interface on a live process and keeps it in Module1's fields,
 * together with the native data target that reads that process;
 * ThreadStackManager.CreateThreadStacks later reads the interface from there. Construct a Dac
 * before building stacks and dispose it afterwards, since disposal releases the interface and
 * destroys the target.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.XPath;

using UnmanagedInspector;


namespace ClrInspector
{
    public partial class Dac : IDisposable
    {
        /// <summary>
        /// Hands the module's data target for the process to the data access component; a failing
        /// HRESULT is thrown as its exception.
        /// </summary>
        public unsafe Dac(Process process)
        {
            LiveCLRDataTarget* target = (LiveCLRDataTarget*)Module1.@new(8);
            ProcessHandleSlot* slot = (ProcessHandleSlot*)((byte*)target + 4);

            Module1.SetProcessTarget(Module1.AllocateProcessHandle(slot), process);
            // Stored before the create call so that, if creation fails, the catch path's
            // DisposeClrInterfaces can still find and destroy the target.
            Module1.liveDataTarget = target;
            try
            {
                Marshal.ThrowExceptionForHR(ClrDataProcess.CLRDataCreateInstance(Module1.CastDataTarget((ICLRDataTarget*)target), out Module1.clrDataProcess));
            }
            catch
            {
                DisposeClrInterfaces();
                throw;
            }
        }

        public ThreadStackManager ConstructThreadStacks()
        {
            ThreadStackManager tsm = new ThreadStackManager();

            tsm.CreateThreadStacks();

            return tsm;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeClrInterfaces();
            }
        }

        /// <summary>
        /// Each field is nulled after it is released, so a second call finds nothing left and does
        /// nothing.
        /// </summary>
        private unsafe void DisposeClrInterfaces()
        {
            if (Module1.clrDataProcess != null)
            {
                Module1.clrDataProcess.Release();
                Module1.clrDataProcess = null;
            }
            if (Module1.liveDataTarget != null)
            {
                Module1.DestroyDataTarget(Module1.liveDataTarget, 1);
                Module1.liveDataTarget = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Xunit;

// The module's globals and the description's environment variable are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClrInspector.Tests
{
    /// <summary>
    /// A live `sleep` process to inspect, and the description that the host stand-ins read.
    /// </summary>
    public sealed class TargetProcess : IDisposable
    {
        internal readonly Process r_process;

        public TargetProcess()
        {
            r_process = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
            // The started child runs the test host's image until it has executed sleep.
            for (Int32 i = 0; i < 100 && !IsSleep(); i++)
            {
                Thread.Sleep(50);
            }
        }

        private bool IsSleep()
        {
            r_process.Refresh();
            return r_process.Modules.Cast<ProcessModule>().Any(m => Path.GetFileName(m.FileName) == "sleep");
        }

        internal static void Describe(string name)
        {
            Environment.SetEnvironmentVariable("CLRINSPECTOR_TARGET", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Targets", name));
        }

        internal static void Describe(XElement target)
        {
            string path = Path.Combine(Path.GetTempPath(), "clrinspector-test-target.xml");
            target.Save(path);
            Environment.SetEnvironmentVariable("CLRINSPECTOR_TARGET", path);
        }

        public void Dispose()
        {
            r_process.Kill();
            r_process.Dispose();
        }
    }
}

/*
 * Takes one process id, finds that process and prints two inspections of it, returning 1 on a bad
 * argument or an unknown process and 0 otherwise. The first asks a Dac for the managed thread
 * stacks. For each thread it prints the frames, the sync block objects the thread owns and the one
 * it waits on, and then it prints each deadlock found among them. The Dac sits in a using block,
 * so it is disposed before the second inspection starts. That inspection is a ClrWaitSnapshot of
 * the same process: its wait deadlocks and suspect chains go through PrintChains, followed by the
 * objects with no owner.
 */
using System;
using System.Diagnostics;

using ClrInspector;
using UnmanagedInspector;

namespace Inspect
{
    /// <summary>
    /// Does a debugger front end's part: inspects the live process whose id it is given for managed
    /// monitor cycles and native wait cycles.
    /// </summary>
    public static class Program
    {
        public static Int32 Main(string[] args)
        {
            Process process = null;
            Int32 processId;

            // Exactly one argument that parses as an Int32 is accepted; no argument, two arguments
            // or text such as "12a" print the usage and give exit code 1.
            if (args.Length != 1 || Int32.TryParse(args[0], out processId) == false)
            {
                Console.WriteLine("Usage: Inspect <pid>");
                return 1;
            }
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and only
                // that case is caught here, so any other exception propagates out of Main.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                Console.WriteLine("No process with id " + processId + " is running.");
                return 1;
            }

            using (Dac dac = new Dac(process))
            {
                ClrInspector.ThreadStackManager tsm = dac.ConstructThreadStacks();

                foreach (ClrInspector.ThreadStack ts in tsm.ThreadStacks)
                {
                    Console.WriteLine("Managed thread " + ts.CorThreadId + " (OS id " + ts.OsThreadId + ", " + ts.DomainName + ")");
                    foreach (ClrInspector.ThreadStackFrame frame in ts.Frames)
                    {
                        Console.WriteLine("    " + frame.MethodName + " in " + frame.ModuleName + ", line " + frame.Line);
                    }
                    foreach (UInt64 owned in ts.SyncBlockObjectsOwned)
                    {
                        Console.WriteLine("    owns 0x" + owned.ToString("x") + " " + tsm.GetOwnedName(owned));
                    }
                    // A zero address counts as no wait, so such a thread gets no "waits on" line.
                    if (ts.SyncBlockObjectWaitedOn != 0)
                    {
                        Console.WriteLine("    waits on 0x" + ts.SyncBlockObjectWaitedOn.ToString("x") + " " + ts.SyncBlockObjectWaitedOnName);
                    }
                }
                foreach (DeadLock deadLock in tsm.DeadLocks)
                {
                    Console.WriteLine("Monitor deadlock:");
                    foreach (DeadLockItem item in deadLock.Items)
                    {
                        Console.WriteLine("    managed thread " + item.Stack.CorThreadId + " owns 0x" + item.ObjectOwned.ToString("x") +
                                          " and waits on 0x" + item.ObjectWaitingOn.ToString("x"));
                    }
                }
            }

            UnmanagedInspector.ThreadStackManager waits = new ClrWaitSnapshot(process).ConstructThreadStacks();

            PrintChains("Wait deadlock:", waits.ThreadDeadLocks);
            PrintChains("Suspect chain:", waits.SuspectWaitBlockChains);
            foreach (WaitObject unowned in waits.UnownedObjects)
            {
                Console.WriteLine("Unowned object 0x" + unowned.Address.ToString("x") + " " + unowned.Name + ", handle 0x" + unowned.Handle.ToString("x"));
            }
            return 0;
        }

        /// <summary>
        /// Prints the title once per chain and then one line per item, so an empty list prints
        /// nothing, not even the title.
        /// </summary>
        private static void PrintChains(string title, System.Collections.Generic.List<WaitDeadLock> chains)
        {
            foreach (WaitDeadLock chain in chains)
            {
                Console.WriteLine(title);
                foreach (WaitDeadLockItem item in chain.Items)
                {
                    Console.WriteLine("    thread " + item.WaitingThread.OsThreadId + " waits on " + item.CurrentObject.Name +
                                      ", owned by thread " + item.OwningThread.OsThreadId);
                }
            }
        }
    }
}

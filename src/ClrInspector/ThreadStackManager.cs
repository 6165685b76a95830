/*
 * Builds a ThreadStack for each managed thread the data access process reports, then looks for
 * deadlocks. A deadlock here is a chain of threads in which each waits on a sync block object that
 * the next thread owns, closing back on the first thread's object. Ownership is kept in
 * r_ownedObjects and r_ownedNames, keyed by object address, and AddOwnedObject fills them while
 * the threads are built. Detection runs only after every thread is added, so each owner lookup
 * sees all threads. Objects in a found deadlock go into r_processedOwnedObjects, and no new chain
 * starts from them.
 */
using System;
using System.Collections.Generic;

using UnmanagedInspector;

namespace ClrInspector
{
    public class ThreadStackManager
    {
        private readonly SyncBlockManager r_SyncBlockManager;
        private readonly List<ThreadStack> r_ThreadStacks;
        /// <summary>
        /// Maps an object address to the thread stack that owns it; the chain walk uses it to step
        /// from a waited object to its owner.
        /// </summary>
        private readonly Dictionary<UInt64, ThreadStack> r_ownedObjects;
        private readonly Dictionary<UInt64, string> r_ownedNames;
        private readonly List<DeadLock> r_DeadLocks;
        /// <summary>
        /// Used as a set of owned objects already in a reported deadlock.
        /// </summary>
        private readonly Dictionary<UInt64, UInt64> r_processedOwnedObjects; 

        public ThreadStackManager()
        {
            r_SyncBlockManager = new SyncBlockManager();
            r_ThreadStacks = new List<ThreadStack>();
            r_ownedObjects = new Dictionary<UInt64, ThreadStack>();
            r_ownedNames = new Dictionary<UInt64, string>();
            r_DeadLocks = new List<DeadLock>();
            r_processedOwnedObjects = new Dictionary<UInt64, UInt64>();
        }

        public List<ThreadStack> ThreadStacks 
        {
            get
            {
                return r_ThreadStacks;
            }
        }

        public List<DeadLock> DeadLocks 
        {
            get
            {
                return r_DeadLocks;
            }
        }

        /// <summary>
        /// Returns null when no name was recorded for the object.
        /// </summary>
        public string GetOwnedName(UInt64 @object)
        {
            string name = null;
            r_ownedNames.TryGetValue(@object, out name);
            return name;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the object is already recorded, so an object
        /// can be added with only one owner.
        /// </summary>
        internal void AddOwnedObject(UInt64 @object, string name, ThreadStack threadStack)
        {
            r_ownedObjects.Add(@object, threadStack);
            r_ownedNames.Add(@object, name);
            
        }

        /// <summary>
        /// Reads the module's data access process: its sync blocks, then each managed thread with
        /// the blocks it owns before its frames, since AddFrame's recursive-wait filter needs them.
        /// </summary>
        internal void CreateThreadStacks()
        {
            ThreadStack ts = null;
            ClrDataProcess process = Module1.clrDataProcess;

            r_SyncBlockManager.r_syncBlocks.AddRange(process.r_syncBlocks);

            foreach (ClrThreadData thread in process.r_threads)
            {
                ts = new ThreadStack(thread.r_corThreadId, thread.r_osThreadId, thread.r_domainId, thread.r_domainName);
                ts.AddOwnedSyncBlocks(r_SyncBlockManager, this);
                foreach (ThreadStackFrame frame in thread.r_frames)
                {
                    ts.AddFrame(frame);
                }
                r_ThreadStacks.Add(ts);
            }

            DetectDeadLocks();
        }

        internal void DetectDeadLocks()
        {
            foreach (ThreadStack ts in r_ThreadStacks) 
            {
                // Each owned object not yet in a found deadlock starts a chain from its owner and
                // the object that owner waits on; a thread owning several objects starts one chain
                // per object.
                foreach (UInt64 @object in ts.r_SyncBlockObjectsOwned)
                {
                    if (r_processedOwnedObjects.ContainsKey(@object) == false)
                    {
                        DeadLockItem dli = new DeadLockItem(ts, @object, ts._SyncBlockObjectWaitedOn);
                        TraverseDeadLockChain(dli);
                    }
                }
            }
        }

        /// <summary>
        /// Follows owner to waited object to that object's owner until the chain returns to the
        /// head's owned object, repeats an object, or ends with a zero wait or an unowned object.
        /// </summary>
        private void TraverseDeadLockChain(DeadLockItem head)
        {
            DeadLock dl = null;
            UInt64 owned, waiting;
            Dictionary<UInt64, UInt64> dictProcessed = null;
            ThreadStack ts = null;

            dl = new DeadLock();
            dl.Add(head);
            
            dictProcessed = new Dictionary<ulong, ulong>();

            owned = head.r_objectOwned;
            waiting = head.r_objectWaitingOn;

            // Every object the walk passes is recorded, so a loop that does not run back through
            // the head's object ends the walk instead of cycling forever.
            dictProcessed.Add(owned, owned);
            
            while (waiting > 0)
            {
                if (r_ownedObjects.ContainsKey(waiting))
                {
                    ts = r_ownedObjects[waiting];
                    UInt64 waitingOn = ts._SyncBlockObjectWaitedOn;

                    DeadLockItem dlix = new DeadLockItem(ts, waiting, waitingOn);

                    dl.Add(dlix);

                    // Example: thread A owns X and waits on Y, and B owns Y and waits on X. The
                    // head is (A, X, Y); Y leads to B, B waits on X, which equals owned, so [A, B]
                    // is reported.
                    if (owned == waitingOn)
                    {
                        // dead lock!
                        AddDeadLock(dl);
                        break;
                    }
                    else if (dictProcessed.ContainsKey(waitingOn))
                    {
                        break;
                    }

                    waiting = waitingOn;

                    // Cannot throw, since waitingOn was just checked to be absent.
                    dictProcessed.Add(waiting, waiting);
                }
                else 
                {
                    // An object that no tracked thread owns leads to no thread, so the chain ends
                    // here without a cycle, as at a zero wait.
                    break;
                }
            }
        }


        void AddDeadLock(DeadLock deadLock)
        {
            r_DeadLocks.Add(deadLock);

            foreach (DeadLockItem dli in deadLock.r_items) 
            {
                // Add throws ArgumentException for an object already marked. In the example, if A
                // is visited first, X and Y are marked, so B's own chain from Y is never started.
                r_processedOwnedObjects.Add(dli.r_objectOwned, dli.r_objectOwned);
            }
        }
    }
}

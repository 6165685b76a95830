/*
 * Models a deadlock as a list of edges, each naming the thread that waits, the object and wait
 * block it waits on, and the thread that owns that object. ThreadStack keeps one WaitDeadLock per
 * wait block and reads its exclusion flag when deciding whether the thread stays a candidate.
 */
using System.Collections.Generic;

namespace UnmanagedInspector
{
    public class WaitDeadLockItem
    {
        internal readonly ThreadStack r_waitingThread;
        internal readonly WaitObject r_object;
        internal readonly ThreadStack r_owningThread;
        internal readonly WaitBlock r_waitBlock;

        internal WaitDeadLockItem(ThreadStack threadStackA, WaitObject waitingForX, ThreadStack ownedByB, WaitBlock waitBlock)
        {
            r_waitingThread = threadStackA;
            r_object = waitingForX;
            r_owningThread = ownedByB;
            r_waitBlock = waitBlock;
        }

        public ThreadStack WaitingThread
        {
            get
            {
                return r_waitingThread;
            }
        }

        public ThreadStack OwningThread
        {
            get
            {
                return r_owningThread;
            }
        }

        public WaitObject CurrentObject
        {
            get
            {
                return r_object;
            }
        }

        public WaitBlock CurrentWaitBlock
        {
            get
            {
                return r_waitBlock;
            }
        }
    }

    public class WaitDeadLock
    {
        internal readonly List<WaitDeadLockItem> r_items;

        /// <summary>
        /// Internal and writable, so other code in the assembly can exclude the record; ThreadStack
        /// only reads it and counts a block as blocked while it is false.
        /// </summary>
        internal bool _excludedFromDeadLockAnalysis;

        public WaitDeadLock()
        {
            r_items = new List<WaitDeadLockItem>();
            _excludedFromDeadLockAnalysis = false;
        }

        public List<WaitDeadLockItem> Items
        {
            get
            {
                return r_items;
            }
        }

        /// <summary>
        /// Appends in call order without checking for duplicates or a null item.
        /// </summary>
        internal void Add(WaitDeadLockItem item)
        {
            r_items.Add(item);
        }
    }
}

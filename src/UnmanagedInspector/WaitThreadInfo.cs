/*
 * Holds the kernel wait state of one process and finds deadlocks in it. WaitObject records a
 * kernel object and WaitBlock records one thread's wait on an object; both are fixed once built,
 * except for the object's user handle, which is set later. ThreadStackManager keeps these records
 * in maps keyed by kernel address or thread id, which ClrWaitSnapshot fills. JoinWaitState then
 * ties objects and wait blocks to thread stacks. DetectDeadlocks searches for cycles of threads,
 * each waiting on an object the next owns; it also records chains that end at an unowned object,
 * and it excludes threads and cycles repeatedly until nothing changes. Calls must follow this
 * order: Initialize, fill the maps, add the stacks, join, detect.
 */
using System;
using System.Collections.Generic;

namespace UnmanagedInspector
{
    public class WaitObject
    {
        internal readonly Int64 r_address;
        internal readonly Int16 r_type;
        internal readonly Int16 r_size;
        internal readonly Int64 r_signalState;
        internal readonly string r_name;
        
        /// <summary>
        /// Zero until JoinWaitState finds a handle that maps to this object's address; if several
        /// handles map to it, the last one enumerated wins.
        /// </summary>
        internal Int64 _userHandle;

        public WaitObject(Int64 address, Int16 type, Int16 size, Int64 signalState, string name)
        {
            r_address = address;
            r_type = type;
            r_size = size;
            r_signalState = signalState;
            r_name = name;
            _userHandle = 0;
        }

        public Int64 Address
        {
            get
            {
                return r_address;
            }
        }

        /// <summary>
        /// The Int16 type and size are returned widened to Int64.
        /// </summary>
        public Int64 ObjectType
        {
            get
            {
                return r_type;
            }
        }

        public Int64 Size
        {
            get
            {
                return r_size;
            }
        }

        public Int64 SignalState
        {
            get
            {
                return r_signalState;
            }
        }

        public Int64 Handle
        {
            get
            {
                return _userHandle;
            }
        }

        public string Name
        {
            get
            {
                return r_name;
            }
        }
    }

    public class WaitBlock
    {
        internal readonly Int64 r_address;
        internal readonly Int64 r_objectAddress;
        internal readonly Int64 r_threadAddress;
        internal readonly Int16 r_waitKey;
        internal readonly WaitType r_waitType;

        public WaitBlock(Int64 address, Int64 objectAddress, Int64 threadAddress, Int16 waitKey, WaitType waitType)
        {
            r_address = address;
            r_objectAddress = objectAddress;
            r_threadAddress = threadAddress;
            r_waitKey = waitKey;
            r_waitType = waitType;
        }

        public Int64 Address
        {
            get
            {
                return r_address;
            }
        }

        public Int64 ObjectAddress
        {
            get
            {
                return r_objectAddress;
            }
        }

        public Int64 ThreadAddress
        {
            get
            {
                return r_threadAddress;
            }
        }

        public Int64 WaitKey
        {
            get
            {
                return r_waitKey;
            }
        }

        public WaitType ObjectWaitType
        {
            get
            {
                return r_waitType;
            }
        }
    }

    public partial class ThreadStackManager
    {
        internal Int64 _osProcessId;
        /// <summary>
        /// Maps a kernel object address to its record.
        /// </summary>
        internal readonly Dictionary<Int64, WaitObject> r_objectMap;
        /// <summary>
        /// Maps a user handle value to a kernel object address.
        /// </summary>
        internal readonly Dictionary<Int64, Int64> r_handleToObjectMap;
        /// <summary>
        /// Maps a kernel thread address to an OS thread id; r_threadIdToAddressMap below holds the
        /// same pairs inverted, and AddThreadId fills both.
        /// </summary>
        internal readonly Dictionary<Int64, Int64> r_threadAddressToIdMap;
        internal readonly Dictionary<Int64, Int64> r_threadIdToAddressMap;
        /// <summary>
        /// Maps an object address to its owning OS thread id; it is filled from the debugger's
        /// handles first, then from the kernel owners in JoinWaitState.
        /// </summary>
        internal readonly Dictionary<Int64, Int32> r_ownedObjectToThreadIdMap;
        internal readonly Dictionary<Int64, Int64> r_ownedObjectToThreadAddressMap;
        internal readonly Dictionary<Int64, WaitBlock> r_waitBlockMap;
        /// <summary>
        /// Thread stacks keyed by OS thread id.
        /// </summary>
        internal readonly Dictionary<Int64, ThreadStack> r_threadStacks;
        internal readonly List<WaitDeadLock> r_waitDeadLocks;
        /// <summary>
        /// Search paths that reached a wait on an object with no owner.
        /// </summary>
        internal readonly List<WaitDeadLock> r_suspectDeadLocks;
        /// <summary>
        /// Cycles that survive exclusion, exposed through ThreadDeadLocks.
        /// </summary>
        internal readonly List<WaitDeadLock> r_finalDeadLocks;
        internal readonly List<WaitObject> r_unOwnedObjects;

        internal ThreadStackManager()
        {
            r_objectMap = new Dictionary<Int64, WaitObject>();
            r_handleToObjectMap = new Dictionary<Int64, Int64>();
            r_threadAddressToIdMap = new Dictionary<Int64, Int64>();
            r_threadIdToAddressMap = new Dictionary<Int64, Int64>();
            r_ownedObjectToThreadIdMap = new Dictionary<Int64, Int32>();
            r_ownedObjectToThreadAddressMap = new Dictionary<Int64, Int64>();
            r_waitBlockMap = new Dictionary<Int64, WaitBlock>();
            r_threadStacks = new Dictionary<Int64, ThreadStack>();
            r_unOwnedObjects = new List<WaitObject>();
            r_processedOwnedObjects = new Dictionary<Int64, Int64>();
            r_waitDeadLocks = new List<WaitDeadLock>();
            r_suspectDeadLocks = new List<WaitDeadLock>();
            r_finalDeadLocks = new List<WaitDeadLock>();
        }

        /// <summary>
        /// Resets the loop count but leaves every map as it is.
        /// </summary>
        public void Initialize(Int64 osProcessId, Int64 KProcess)
        {
            _osProcessId = osProcessId;
            _kProcess = KProcess;
            _loopCount = 0;
        }

        /// <summary>
        /// Returns -1 for an id the snapshot did not report.
        /// </summary>
        public Int64 GetThreadAddress(Int64 osThreadId)
        {
            Int64 threadAddress;

            if (r_threadIdToAddressMap.ContainsKey(osThreadId))
            {
                threadAddress = r_threadIdToAddressMap[osThreadId];
            }
            else
            {
                threadAddress = -1;
            }

            return threadAddress;
        }

        /// <summary>
        /// The new stack receives this manager and is stored by OS thread id, replacing any stack
        /// stored earlier for that id.
        /// </summary>
        internal ThreadStack AddThreadStack(
            ThreadStackWaitingOn waitingOn,
            Int32 debugThreadId,
            Int32 osThreadId,
            Int64 kThread,
            Int64 critSecAddress,
            Int32 timeout,
            bool waitAll)
        {
            ThreadStack ts = new ThreadStack(
                this, 
                waitingOn, 
                debugThreadId, 
                osThreadId, 
                kThread, 
                critSecAddress, 
                timeout, 
                waitAll);

            r_threadStacks[osThreadId] = ts;

            return ts;
        }

        internal void AddThreadId(Int64 threadAddress, Int64 threadId)
        {
            // Both directions are overwritten, so the last pair given for an address or an id
            // wins.
            r_threadAddressToIdMap[threadAddress] = threadId;
            r_threadIdToAddressMap[threadId] = threadAddress;
        }

        internal Int64 _kProcess;
        internal Int32 _loopCount;
        /// <summary>
        /// Used as a set of objects already in a found cycle; DetectDeadlocks starts no search from
        /// a wait on one of them.
        /// </summary>
        Dictionary<Int64, Int64> r_processedOwnedObjects;
        
        public Int64 ProcessId
        {
            get
            {
                return _osProcessId;
            }
        }

        public Int64 KProcess
        {
            get
            {
                return _kProcess;
            }
        }

        /// <summary>
        /// Number of exclusion passes the last DetectDeadlocks run made: at least 1 after a run,
        /// and 0 after Initialize.
        /// </summary>
        public Int32 LoopCount
        {
            get
            {
                return _loopCount;
            }
        }

        public Dictionary<Int64, WaitBlock> WaitBlockMap
        {
            get
            {
                return r_waitBlockMap;
            }
        }

        public Dictionary<Int64, WaitObject> ObjectMap
        {
            get
            {
                return r_objectMap;
            }
        }

        public Dictionary<Int64, Int64> HandleToObjectMap
        {
            get
            {
                return r_handleToObjectMap;
            }
        }

        public Dictionary<Int64, Int64> ThreadAddressToIdMap
        {
            get
            {
                return r_threadAddressToIdMap;
            }
        }

        public Dictionary<Int64, Int64> ThreadIdToAddressMap
        {
            get
            {
                return r_threadIdToAddressMap;
            }
        }

        public Dictionary<Int64, Int32> OwnedObjectToThreadIdMap
        {
            get
            {
                return r_ownedObjectToThreadIdMap;
            }
        }

        public Dictionary<Int64, ThreadStack> ThreadStackMap
        {
            get
            {
                return r_threadStacks;
            }
        }

        public List<WaitDeadLock> SuspectWaitBlockChains
        {
            get
            {
                return r_suspectDeadLocks;
            }
        }

        public List<WaitDeadLock> WaitDeadLocks
        {
            get
            {
                return r_waitDeadLocks;
            }
        }

        public List<WaitDeadLock> ThreadDeadLocks
        {
            get
            {
                return r_finalDeadLocks;
            }
        }

        public List<WaitObject> UnownedObjects
        {
            get
            {
                return r_unOwnedObjects;
            }
        }

        /// <summary>
        /// Hands the snapshot to the threads: each object its user handle, each owned object to its
        /// owner, each wait block to its waiting thread; objects with no owner are kept apart.
        /// </summary>
        internal void JoinWaitState()
        {
            WaitObject waitObject = null;
            ThreadStack ts = null;
            Int64 threadId;

            // Example: if handle 0x10 maps to object 0x8000, the object at 0x8000 gets 0x10 as its
            // user handle, provided the snapshot listed that object.
            foreach (KeyValuePair<Int64, Int64> handle in r_handleToObjectMap)
            {
                if (r_objectMap.TryGetValue(handle.Value, out waitObject))
                {
                    waitObject._userHandle = handle.Key;
                }
            }

            // A kernel owner whose thread address has an id overwrites any owner the debugger's
            // handles gave the same object; an owner whose address has no id is dropped.
            foreach (KeyValuePair<Int64, Int64> owned in r_ownedObjectToThreadAddressMap)
            {
                if (r_threadAddressToIdMap.TryGetValue(owned.Value, out threadId))
                {
                    r_ownedObjectToThreadIdMap[owned.Key] = (Int32)threadId;
                }
            }

            foreach (KeyValuePair<Int64, Int32> owned in r_ownedObjectToThreadIdMap)
            {
                // Owners without a stack, and objects missing from r_objectMap, are skipped.
                if (r_threadStacks.TryGetValue(owned.Value, out ts) && r_objectMap.TryGetValue(owned.Key, out waitObject))
                {
                    ts.AddOwnedObject(waitObject);
                }
            }

            foreach (WaitBlock wb in r_waitBlockMap.Values)
            {
                // A block whose thread address has no id, or whose id has no stack, is dropped.
                if (r_threadAddressToIdMap.TryGetValue(wb.r_threadAddress, out threadId) && r_threadStacks.TryGetValue(threadId, out ts))
                {
                    ts.AddWaitBlock(wb);
                }
            }

            foreach (WaitObject wo in r_objectMap.Values)
            {
                // An object with a recorded owner is not listed here, even if that owner has no
                // stack.
                if (r_ownedObjectToThreadIdMap.ContainsKey(wo.r_address) == false)
                {
                    r_unOwnedObjects.Add(wo);
                }
            }
        }

        /// <summary>
        /// Dumps to the console what detection is about to walk.
        /// </summary>
        internal void Print()
        {
            Int32 owningThreadId;

            foreach (ThreadStack ts in r_threadStacks.Values)
            {
                Console.WriteLine("Thread " + ts.r_debugThreadId + " (OS id " + ts.r_osThreadId + ")");
                foreach (ThreadStackFrame frame in ts.r_frames)
                {
                    Console.WriteLine("    " + frame.r_functionName);
                }
                foreach (WaitBlock wb in ts.r_waitBlocks.Values)
                {
                    // TryGetValue leaves 0 when the object has no owner, so such waits print as
                    // owned by thread 0.
                    r_ownedObjectToThreadIdMap.TryGetValue(wb.r_objectAddress, out owningThreadId);
                    Console.WriteLine("    wait block 0x" + wb.r_address.ToString("x") + ": thread " + ts.r_osThreadId +
                                      " waits on 0x" + wb.r_objectAddress.ToString("x") + ", owned by thread " + owningThreadId);
                }
            }
        }

        /// <summary>
        /// Starts a search from every thread's wait on an owned object that is not yet in a found
        /// cycle, and gives each cycle to the waiting threads in it. It then runs exclusion to a
        /// fixed point and keeps as final only the cycles that no exclusion touches.
        /// </summary>
        internal void DetectDeadlocks()
        {
            ThreadStack waitingThread = null;
            ThreadStack owningThread = null;
            WaitObject waitObject = null;
            WaitDeadLockItem dli = null;
            Int64 objectAddress;
            Int64 threadAddress;
            Int64 threadId;
            Int32 owningThreadId;
            bool excluded;

            // Writes to the console on every run.
            Print();

            // Cleared first so a second run neither skips objects nor repeats cycles from an
            // earlier run.
            r_processedOwnedObjects.Clear();
            r_waitDeadLocks.Clear();
            r_suspectDeadLocks.Clear();
            r_finalDeadLocks.Clear();

            foreach (ThreadStack ts in r_threadStacks.Values)
            {
                foreach (WaitBlock wb in ts.r_waitBlocks.Values)
                {
                    threadAddress = wb.r_threadAddress;
                    objectAddress = wb.r_objectAddress;
                    // These indexers expect the thread address and id of each attached wait block
                    // to be mapped, which JoinWaitState ensured when it attached the block.
                    threadId = r_threadAddressToIdMap[threadAddress];
                    waitingThread = r_threadStacks[threadId];

                    owningThreadId = 0;
                    // Once an object is in a found cycle, waits on it start no new search, though
                    // a later search can still pass through it.
                    if (r_ownedObjectToThreadIdMap.TryGetValue(objectAddress, out owningThreadId) &&
                        r_processedOwnedObjects.ContainsKey(objectAddress) == false)
                    {
                        waitObject = r_objectMap[objectAddress];
                        owningThread = r_threadStacks[owningThreadId];

                        dli = new WaitDeadLockItem(waitingThread, waitObject, owningThread, wb);

                        TraverseWaitDeadLockChain(dli);
                    }
                }
            }

            foreach (WaitDeadLock deadLock in r_waitDeadLocks)
            {
                foreach (WaitDeadLockItem item in deadLock.r_items)
                {
                    // Each thread in a cycle is told of that cycle against the wait block that put
                    // it there, before exclusion runs.
                    item.r_waitingThread.AddWaitDeadLock(item.r_waitBlock, deadLock);
                }
            }

            _loopCount = IlliminateDeadLockChains();

            foreach (WaitDeadLock deadLock in r_waitDeadLocks)
            {
                if (deadLock._excludedFromDeadLockAnalysis == false)
                {
                    excluded = false;

                    foreach (WaitDeadLockItem item in deadLock.r_items)
                    {
                        // Checked again per thread, so a cycle counts as final only when it is
                        // unflagged and none of its threads is excluded.
                        if (item.r_waitingThread.ExcludedFromDeadlockAnalysis || item.r_owningThread.ExcludedFromDeadlockAnalysis)
                        {
                            excluded = true;
                            break;
                        }
                    }

                    if (excluded == false)
                    {
                        r_finalDeadLocks.Add(deadLock);
                    }
                }
            }
        }

        /// <summary>
        /// Enumerating a Stack runs from top to bottom, so items are added newest first: a chain
        /// pushed as head H, then I1, then I2, becomes I2, I1, H.
        /// </summary>
        private static WaitDeadLock CreateDeadLockFromChain(Stack<WaitDeadLockItem> dliStack)
        {
            WaitDeadLock deadLock = new WaitDeadLock();

            foreach (WaitDeadLockItem dli in dliStack)
            {
                deadLock.Add(dli);
            }

            return deadLock;
        }

        /// <summary>
        /// Searches depth-first, from the head's owner, for a path of waits that returns to the
        /// head's waiting thread. Three stacks move in lockstep: enumerators over each owner's wait
        /// blocks, the chain of items on the current path, and one visited-object set per level.
        /// Example: the head says T1 waits on O1, owned by T2; if T2 waits on O2, owned by T1, the
        /// chain [head, (T2, O2, T1)] is recorded as a cycle.
        /// </summary>
        private void TraverseWaitDeadLockChain(WaitDeadLockItem head)
        {
            Stack<IEnumerator<WaitBlock>> enumerators = null;
            Stack<WaitDeadLockItem> chain = null;
            Stack<Dictionary<Int64, Int64>> visitedStack = null;
            IEnumerator<WaitBlock> current = null;
            Dictionary<Int64, Int64> visited = null;
            WaitBlock wb = null;
            ThreadStack waitingThread = null;
            ThreadStack owningThread = null;
            WaitObject waitObject = null;
            WaitDeadLockItem dli = null;
            Int64 objectAddress;
            Int64 threadAddress;
            Int64 threadId;
            Int32 owningThreadId;

            enumerators = new Stack<IEnumerator<WaitBlock>>();
            chain = new Stack<WaitDeadLockItem>();
            visitedStack = new Stack<Dictionary<Int64, Int64>>();

            chain.Push(head);
            enumerators.Push(head.r_owningThread.r_waitBlocks.Values.GetEnumerator());
            visitedStack.Push(new Dictionary<Int64, Int64>());

            while (enumerators.Count > 0)
            {
                current = enumerators.Peek();

                if (current.MoveNext() == false)
                {
                    // A level's wait blocks are used up, so its enumerator, the item that led to
                    // it and its visited set are dropped together. At the bottom level this pops
                    // the head and ends the loop.
                    enumerators.Pop();
                    chain.Pop();
                    visitedStack.Pop();
                }
                else
                {
                    visited = visitedStack.Peek();
                    wb = current.Current;

                    threadAddress = wb.r_threadAddress;
                    objectAddress = wb.r_objectAddress;
                    threadId = r_threadAddressToIdMap[threadAddress];
                    waitingThread = r_threadStacks[threadId];

                    owningThreadId = 0;
                    if (r_ownedObjectToThreadIdMap.TryGetValue(objectAddress, out owningThreadId))
                    {
                        waitObject = r_objectMap[objectAddress];
                        owningThread = r_threadStacks[owningThreadId];

                        dli = new WaitDeadLockItem(waitingThread, waitObject, owningThread, wb);

                        chain.Push(dli);

                        // Reaching the head's waiting thread again closes a cycle; the item is
                        // popped at once so siblings can still be searched.
                        if (owningThread == head.r_waitingThread)
                        {
                            AddWaitDeadLock(CreateDeadLockFromChain(chain));
                            chain.Pop();
                        }
                        else if (visited.ContainsKey(objectAddress) == false)
                        {
                            // The object is marked in this level's set, so later siblings at this
                            // level do not descend through it again. The copy pushed for the next
                            // level carries it down the path, and later changes at this level do
                            // not reach that copy.
                            visited.Add(objectAddress, objectAddress);
                            visitedStack.Push(new Dictionary<Int64, Int64>(visited));
                            enumerators.Push(owningThread.r_waitBlocks.Values.GetEnumerator());
                        }
                        else
                        {
                            // An object already on the path, or already tried at this level, is
                            // not followed again, which bounds the search.
                            chain.Pop();
                        }
                    }
                    else
                    {
                        // Nothing is pushed here. The path so far, without this wait, is recorded
                        // as a suspect chain, and the loop goes on to the next sibling.
                        AddSuspsectDeadLock(CreateDeadLockFromChain(chain));
                    }
                }
            }
        }

        private void AddWaitDeadLock(WaitDeadLock deadLock)
        {
            Int64 objectAddress;

            r_waitDeadLocks.Add(deadLock);

            foreach (WaitDeadLockItem dli in deadLock.r_items)
            {
                objectAddress = dli.r_object.r_address;

                // Indexer assignment, so an object already marked by an earlier cycle does not
                // throw.
                r_processedOwnedObjects[objectAddress] = objectAddress;
            }
        }

        private void AddSuspsectDeadLock(WaitDeadLock deadLock)
        {
            r_suspectDeadLocks.Add(deadLock);
        }

        /// <summary>
        /// Repeats passes until one changes nothing, and returns the number of passes including
        /// that last one. Each pass lets every thread not yet excluded recompute its candidacy,
        /// then flags each unflagged cycle that touches an excluded thread. Example: if pass 1
        /// changes something and pass 2 changes nothing, 2 is returned.
        /// </summary>
        private int IlliminateDeadLockChains()
        {
            int loopCount = 0;
            bool changed;
            bool candidacyChanged;
            bool excluded;

            do
            {
                ++loopCount;
                changed = false;

                foreach (ThreadStack ts in r_threadStacks.Values)
                {
                    if (ts.ExcludedFromDeadlockAnalysis == false)
                    {
                        // Reset for each thread so that one thread's change is not read as
                        // another's.
                        candidacyChanged = false;

                        ts.CalculateDeadLockCandidicy(ref candidacyChanged);

                        if (candidacyChanged)
                        {
                            changed = true;
                        }
                    }
                }

                foreach (WaitDeadLock deadLock in r_waitDeadLocks)
                {
                    if (deadLock._excludedFromDeadLockAnalysis == false)
                    {
                        excluded = false;

                        foreach (WaitDeadLockItem item in deadLock.r_items)
                        {
                            if (item.r_waitingThread.ExcludedFromDeadlockAnalysis || item.r_owningThread.ExcludedFromDeadlockAnalysis)
                            {
                                excluded = true;
                                break;
                            }
                        }

                        if (excluded)
                        {
                            changed = true;
                            // A cycle is flagged once and skipped on later passes, so it counts as
                            // a change only on the pass that flags it.
                            deadLock._excludedFromDeadLockAnalysis = true;
                        }
                    }
                }
            }
            while (changed);

            return loopCount;
        }
    }
}

/*
 * Holds one thread's snapshot for wait analysis: its identity and wait state, fixed at
 * construction, its stack frames in the order they were added, the objects it owns, the wait
 * blocks it waits on keyed by address, and a deadlock record for each wait block. The internal Add
 * methods fill these collections after construction. CalculateDeadLockCandidicy then checks the
 * wait blocks against the deadlock records. When too few of them have a live record, it marks the
 * thread excluded and raises the caller's changed flag.
 */
using System.Collections.Generic;

namespace UnmanagedInspector
{
    public class ThreadStack
    {
        internal readonly ThreadStackManager r_tsm;
        internal readonly ThreadStackWaitingOn r_waitingOn;
        internal readonly int r_debugThreadId;
        internal readonly int r_osThreadId;
        internal readonly long r_kThread;
        internal readonly long r_critSecAddress;
        internal readonly int r_timeout;
        internal readonly bool r_waitAll;
        /// <summary>
        /// Used as a set: each handle maps to itself, so adding the same handle twice leaves one
        /// entry.
        /// </summary>
        internal readonly SortedDictionary<int, int> r_userSpaceWaitHandles;
        internal readonly List<ThreadStackFrame> r_frames;
        /// <summary>
        /// These maps are keyed by address, so a later add with the same address replaces the
        /// earlier entry. r_waitDeadLocks is keyed by wait block address, so a wait block's address
        /// finds its record.
        /// </summary>
        internal readonly SortedDictionary<long, WaitObject> r_ownedObjects;
        internal readonly SortedDictionary<long, WaitBlock> r_waitBlocks;
        internal readonly SortedDictionary<long, WaitDeadLock> r_waitDeadLocks;

        bool _excludedFromDeadLockAnalysis;


        public ThreadStack(ThreadStackManager tsm, ThreadStackWaitingOn waitingOn, int debugThreadId, int osThreadId, long kThread,
                    long critSecAddress, int timeout, bool waitAll)
        {
            r_tsm = tsm;
            r_waitingOn = waitingOn;
            r_debugThreadId = debugThreadId;
            r_osThreadId = osThreadId;
            r_kThread = kThread;
            r_critSecAddress = critSecAddress;
            r_timeout = timeout;
            r_waitAll = waitAll;
            r_userSpaceWaitHandles = new SortedDictionary<int, int>();
            r_frames = new List<ThreadStackFrame>();
            r_ownedObjects = new SortedDictionary<long, WaitObject>();
            r_waitBlocks = new SortedDictionary<long, WaitBlock>();
            r_waitDeadLocks = new SortedDictionary<long, WaitDeadLock>();
            // Set by CalculateDeadLockCandidicy once the thread is seen to be able to wake.
            _excludedFromDeadLockAnalysis = false;
        }

        public ThreadStackWaitingOn WaitingOn
        {
            get
            {
                return r_waitingOn;
            }
        }

        public int DebugThreadId
        {
            get
            {
                return r_debugThreadId;
            }
        }
        public int OsThreadId
        {
            get
            {
                return r_osThreadId;
            }
        }
        public long KTrhead
        {
            get
            {
                return r_kThread;
            }
        }
        public long CritSecAddress
        {
            get
            {
                return r_critSecAddress;
            }
        }
        public int Timeout
        {
            get
            {
                return r_timeout;
            }
        }
        public bool WaitAll
        {
            get
            {
                return r_waitAll;
            }
        }

        /// <summary>
        /// This property and the three dictionary properties below return the live collections, not
        /// copies, so changes made through them alter this thread's state.
        /// </summary>
        public List<ThreadStackFrame> StackFrames
        {
            get
            {
                return r_frames;
            }
        }

        public SortedDictionary<long, WaitObject> OwnedObjects
        {
            get
            {
                return r_ownedObjects;
            }
        }

        public SortedDictionary<long, WaitBlock> WaitBlocks
        {
            get
            {
                return r_waitBlocks;
            }
        }

        public SortedDictionary<long, WaitDeadLock> WaitDeadLocks
        {
            get
            {
                return r_waitDeadLocks;
            }
        }

        internal void AddUserSpaceWaitHandle(int handle)
        {
            r_userSpaceWaitHandles[handle] = handle;
        }

        internal void AddOwnedObject(WaitObject ownedObject)
        {
            r_ownedObjects[ownedObject.r_address] = ownedObject;
        }

        internal void AddWaitBlock(WaitBlock waitBlock)
        {
            r_waitBlocks[waitBlock.r_address] = waitBlock;
        }

        /// <summary>
        /// The frame constructor validates and copies the arrays; if it throws, nothing is
        /// appended. Frames keep the order of the calls, whatever frameNumber says.
        /// </summary>
        internal ThreadStackFrame AddFrame(string functionName, string fileName, int lineNumber, long instructionOffset,
                                    long frameOffset, long stackOffset, long returnOffset, long functTableEntry, long[] @params, long[] reserved,
                                    int frameNumber, bool isVirtual)
        {
            ThreadStackFrame tsf = new ThreadStackFrame(functionName, fileName, lineNumber, instructionOffset, frameOffset,
                                        stackOffset, returnOffset, functTableEntry, @params, reserved, frameNumber, isVirtual);
            r_frames.Add(tsf);
            return tsf;
        }

        /// <summary>
        /// Keyed by the wait block's address so that CalculateDeadLockCandidicy can find the record
        /// for each block; a second record for the same block replaces the first.
        /// </summary>
        internal void AddWaitDeadLock(WaitBlock waitBlock, WaitDeadLock waitDeadLock)
        {

            r_waitDeadLocks[waitBlock.r_address] = waitDeadLock;
        }

        /// <summary>
        /// The thread stays a candidate only while it cannot wake: in a WaitAll wait at least one of
        /// its wait blocks, in a WaitAny wait every one, leads into a cycle not yet excluded. A
        /// thread that waits on nothing is excluded.
        /// </summary>
        internal void CalculateDeadLockCandidicy(ref bool changed)
        {
            WaitDeadLock deadLock = null;
            int blocked = 0;
            bool waitAll = false;
            bool candidate;

            // A single WaitAll block switches the whole thread to the WaitAll rule, even if its
            // other blocks are WaitAny.
            foreach (WaitBlock wb in r_waitBlocks.Values)
            {
                if (wb.r_waitType == WaitType.WaitAll)
                {
                    waitAll = true;
                }
                // Counts blocks whose deadlock record exists and is not excluded; a block with no
                // record, or with an excluded one, does not count.
                if (r_waitDeadLocks.TryGetValue(wb.r_address, out deadLock) && deadLock._excludedFromDeadLockAnalysis == false)
                {
                    ++blocked;
                }
            }

            // Example: three blocks, one of them WaitAll, with one live record gives blocked 1, so
            // the thread stays a candidate.
            if (waitAll)
            {
                candidate = blocked > 0;
            }
            else
            {
                // Example: three WaitAny blocks with two live records gives blocked 2, not 3, so
                // the thread is excluded; a thread with no blocks gives 0 and is excluded too.
                candidate = blocked > 0 && blocked == r_waitBlocks.Count;
            }

            // Only moves the flag from false to true; a thread that stays a candidate leaves both
            // the flag and changed untouched.
            if (candidate == false)
            {
                _excludedFromDeadLockAnalysis = true;
                changed = true;
            }
        }

        internal bool ExcludedFromDeadlockAnalysis
        {
            get
            {
                return _excludedFromDeadLockAnalysis;
            }
        }
    }
}

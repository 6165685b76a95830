/*
 * Builds a ThreadStackManager for one process from two native sources. The kernel wait snapshot
 * supplies objects, handles, owners, thread addresses and wait blocks; the debugger engine gives
 * one stack trace per thread, and each trace adds a ThreadStack with its owned handles, user-space
 * wait handles and frames. The snapshot is read first because each trace looks up its thread's
 * kernel address in the id map the snapshot fills. JoinWaitState then attaches the collected maps
 * to the stacks, and DetectDeadlocks searches them. Every native buffer is a chain of fixed-size
 * blocks: entries are read in order, and after the last entry of a block a pointer to the next
 * block is followed.
 */
using System;
using System.Diagnostics;

namespace UnmanagedInspector
{
    public class ClrWaitSnapshot
    {
        /// <summary>
        /// Entries per native block for each buffer kind; when the in-block counter reaches one of
        /// these, the walk moves on to the next block.
        /// </summary>
        private const int OBJECT_BLOCK_SIZE = 63;
        private const int HANDLE_BLOCK_SIZE = 63;
        /// <summary>
        /// Byte offset, from a handle block's start, of the pointer to the next handle block;
        /// handle walks step to it in bytes rather than in entries.
        /// </summary>
        private const int HANDLE_BLOCK_NEXT_OFFSET = 1016;
        private const int OWNED_BLOCK_SIZE = 63;
        private const int WAIT_BLOCK_COUNT = 63;
        private const int DEBUG_STACK_FRAME_BLOCK_SIZE = 63;

        private readonly Process _process;

        public ClrWaitSnapshot(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// The kernel's wait state is read first: the debugger's stacks need its thread id map.
        /// </summary>
        public unsafe ThreadStackManager ConstructThreadStacks()
        {
            int i;
            ThreadStackManager tsm = new ThreadStackManager();
            WaitSnapshot snapshot = default(WaitSnapshot);
            DebugStackTrace debugStackTrace;

            using (KernelDebugSession kernel = new KernelDebugSession())
            {
                try
                {
                    kernel.GetWaitSnapshot(_process.Id, &snapshot);
                }
                catch (InvalidOperationException e)
                {
                    // Only InvalidOperationException is wrapped, adding the process id and keeping
                    // the original as inner exception; other exceptions pass through unchanged,
                    // and the using still disposes the session.
                    throw new Exception("The kernel's wait state of process " + _process.Id + " cannot be had: " + e.Message, e);
                }
                ProcessWaitSnapshot(&snapshot, tsm);
            }

            using (DebugEngineSession debugger = DebugEngineSession.Attach(_process.Id))
            {
                // Thread indices are the debugger's own, running from 0 to GetNumberThreads minus
                // one; the count is read again on each pass.
                for (i = 0; i < debugger.GetNumberThreads(); ++i)
                {
                    // Zeroed for every thread so that no field from the previous trace is carried
                    // into this one.
                    debugStackTrace = default(DebugStackTrace);
                    debugger.GetStackTrace(i, &debugStackTrace);
                    ProcessDebugStackTrace(&debugStackTrace, tsm);
                }
            }

            // JoinWaitState must come first, because DetectDeadlocks walks the wait blocks that it
            // attaches to each thread stack.
            tsm.JoinWaitState();
            tsm.DetectDeadlocks();

            return tsm;
        }

        /// <summary>
        /// Copies the five snapshot buffers into the manager's maps: objects by address, handles to
        /// object addresses, owned objects to kernel thread addresses, thread addresses and ids in
        /// both directions, and wait blocks by address. Each loop counts all entries with i and the
        /// entries within the current block with cent.
        /// </summary>
        unsafe void ProcessWaitSnapshot(WaitSnapshot* snapshot, ThreadStackManager tsm)
        {
            int i;
            ObjectEntry* oe;
            int cent;
            ObjectEntry* oitert;
            WaitBlockEntry* pWaitBlockEntry;
            HandleEntry* pHandleEntry;
            HandleEntry* pHandleEntryt;
            OwnedEntry* pOwnedEntryt;
            Int64 objectAddress;
            WaitBlockBuffer *wbb;
            WaitBlockEntry *pw;
            HandleBuffer *hb;
            OwnedEntry *pOwnedIter;
            OwnedBuffer *pOwnedBuffer;
            HandleEntry *pOwnedHandleIter;
            HandleEntry *pOwnedHandleEntry;
            HandleBuffer *pOwnedHandle;
            Int64 threadAddress;
            ObjectBuffer *obo;
            WaitBlock wbo;
            WaitObject wo;
            string name;

            name = null;
            wo = null;
            wbo = null;

            tsm.Initialize((UInt32)snapshot->_processId, snapshot->_kProcess);

            obo = &snapshot->_objects;
            // The object buffer reaches its first block through _first, while the other buffers
            // start their entries at the buffer's own address.
            oitert = obo->_first;
            cent = 0;

            for (i = 0; i < obo->_occupiedEntries; ++i)
            {
                oe = oitert + cent;
                
                objectAddress = oe->_address;
                
                // Reads the native name up to its terminating null.
                name = new string(oe->_name);
                wo = new WaitObject(oe->_address, oe->_type, oe->_size, oe->_signalState, name);
                
                // Indexer assignment, so a repeated address replaces the earlier object instead of
                // throwing.
                tsm.r_objectMap[objectAddress] = wo;

                ++cent;
                // Example: after the 63rd entry of a block (i = 62), cent reaches 63 and the next
                // block's address is read from the 64-bit slot just after that entry. Entry i = 63
                // is then read as entry 0 of the new block.
                if (cent == OBJECT_BLOCK_SIZE)
                {
                    oitert = (ObjectEntry *)*(Int64 *)(oitert + OBJECT_BLOCK_SIZE);
                    cent = 0;
                }
            }

            hb = &snapshot->_handleUserSpace;
            pHandleEntry = (HandleEntry *)hb;
            cent = 0;

            for (i = 0; i < hb->_occupiedEntries; ++i)
            {
                pHandleEntryt = pHandleEntry + cent;

                Int64 handle = pHandleEntryt->_handle;

                // Maps a handle to an object address. JoinWaitState inverts this to give objects
                // their user handle, and ProcessDebugStackTrace resolves owned handles through it.
                tsm.r_handleToObjectMap[handle] = pHandleEntryt->_object;

                cent++;
                if (cent == HANDLE_BLOCK_SIZE)
                {
                    pHandleEntry = (HandleEntry *)*(Int64 *)((byte *)pHandleEntry + HANDLE_BLOCK_NEXT_OFFSET);
                    cent = 0;
                }
            }


            pOwnedBuffer = &snapshot->_ownedObjects;
            pOwnedIter = (OwnedEntry *)pOwnedBuffer;
            cent = 0;
            
            for (i = 0; i < pOwnedBuffer->_occupiedEntries; ++i)
            {
                pOwnedEntryt = pOwnedIter + (cent);
                
                objectAddress = pOwnedEntryt->_sync;
                threadAddress = pOwnedEntryt->_thread;
                
                // Owners are recorded here by kernel thread address; JoinWaitState converts them
                // to thread ids.
                tsm.r_ownedObjectToThreadAddressMap[objectAddress] = threadAddress;

                ++cent;
                if (cent == OWNED_BLOCK_SIZE)
                {
                    pOwnedIter = (OwnedEntry *)*(Int64 *)(pOwnedIter + OWNED_BLOCK_SIZE);
                    cent = 0;
                }
            }

            pOwnedHandle = &snapshot->_handleThread;
            pOwnedHandleIter = (HandleEntry *)pOwnedHandle;
            cent = 0;

            for (i = 0; i < pOwnedHandle->_occupiedEntries; ++i)
            {
                pOwnedHandleEntry = pOwnedHandleIter + (cent);
            
                // In this buffer, _object holds a thread's kernel address and _handle holds its
                // thread id.
                Int64 address = pOwnedHandleEntry->_object;
                Int64 threadId = pOwnedHandleEntry->_handle;
            
                tsm.AddThreadId(address, threadId);

                ++cent;
                if (cent == HANDLE_BLOCK_SIZE)
                {
                    pOwnedHandleIter = (HandleEntry *)*(Int64 *)((byte *)pOwnedHandleIter + HANDLE_BLOCK_NEXT_OFFSET);
                    cent = 0;
                }
            }

            wbb = &snapshot->_wbb;
         
            pWaitBlockEntry = (WaitBlockEntry *)wbb;
            cent = 0;

            for (i = 0; i < wbb->_occupiedEntries; ++i)
            {
                pw = pWaitBlockEntry + cent;

                Int64 waitBlockAddress = pw->_waitBlockAddress;
                objectAddress = pw->_objectAddress;
                threadAddress = pw->_threadAddress;
                Int16 waitKey = pw->_waitKey;
                // The raw value is cast to WaitType without a check, so an unknown value stays as
                // a number.
                WaitType waitType = (WaitType)pw->_waitType;
                
                wbo = new WaitBlock(waitBlockAddress, objectAddress, threadAddress, waitKey, waitType);

                // Keyed by wait block address; JoinWaitState later hands each block to the thread
                // that waits on it.
                tsm.r_waitBlockMap[waitBlockAddress] = wbo;

                cent++;
                if (cent == WAIT_BLOCK_COUNT)
                {
                    pWaitBlockEntry = (WaitBlockEntry *)*(Int64 *)(pWaitBlockEntry + WAIT_BLOCK_COUNT);
                    cent = 0;
                }
            }
        }

        /// <summary>
        /// Adds the ThreadStack for one debugger thread. It then records which objects that thread
        /// owns through its handles, the handles it waits on in user space, and its frames in
        /// order.
        /// </summary>
        unsafe void ProcessDebugStackTrace(DebugStackTrace* debugStackTrace, ThreadStackManager tsm)
        {
            int i, j;
            DebugStackFrameBuffer *debugStackFrameBuffer;
            DebugStackFrameEntry *pDebugStackFrameEntry;
            int cent;
            DebugStackFrameEntry *entry;
            _DEBUG_STACK_FRAME *frame;
            string filename;
            string method;
            int line;
            Int64 instructionOffset;
            Int64 returnOffset;
            Int64 frameOffset;
            Int64 stackOffset;
            Int64 funcTableEntry;
            long[] parameters;
            long[] reserved;
            int frameNumber;
            bool isVirtual;
            HandleBuffer *hitert;
            HandleEntry *pHandleIter;
            HandleEntry *pHandleEntry;
            HandleBuffer *hb;
            int handle;
            bool waitAll;

            ThreadStack threadStack = null;

            ThreadStackWaitingOn waitingOn = (ThreadStackWaitingOn)debugStackTrace->_waitingOn;

            // Returns -1 when the snapshot has no thread with this id.
            Int64 threadAddress = tsm.GetThreadAddress((UInt32)debugStackTrace->_threadId);

            // waitAll is true whenever the thread is waiting on anything, that is, whenever
            // _waitingOn is non-zero.
            if (debugStackTrace->_waitingOn != 0)
            {
                waitAll = true;
            }
            else 
            { 
                waitAll = false;
            }

            // Keyed by OS thread id, so a second trace for the same id replaces the earlier stack.
            threadStack = tsm.AddThreadStack(
                waitingOn, 
                debugStackTrace->_debugThreadId, 
                debugStackTrace->_threadId,
                threadAddress,
                debugStackTrace->_criticalSection,
                debugStackTrace->_timeout,
                waitAll);

            hitert = &debugStackTrace->_ownedHandleSpace;
            pHandleIter = (HandleEntry *)hitert;
            cent = 0;

            for (i = 0; i < hitert->_occupiedEntries; ++i)
            {
                pHandleEntry = pHandleIter + (cent);

                // In this buffer, _object carries the owning thread's id, not an address.
                Int64 owningThreadId = pHandleEntry->_object;
                handle = pHandleEntry->_handle;
                
                Int64 objectAddress = 0;
                if (tsm.r_handleToObjectMap.TryGetValue(handle, out objectAddress))
                {
                    // JoinWaitState runs after all traces and writes kernel-known owners into this
                    // same map. For an object whose kernel owner maps to a thread id, the kernel's
                    // owner therefore replaces this one.
                    tsm.r_ownedObjectToThreadIdMap[objectAddress] = (Int32)owningThreadId;
                }
                // else weird but can happen

                ++cent;
                if (cent == HANDLE_BLOCK_SIZE)
                {
                    pHandleIter = (HandleEntry *)*(Int64 *)((byte *)pHandleIter + HANDLE_BLOCK_NEXT_OFFSET);
                    cent = 0;
                }
            }

            hb = &debugStackTrace->_userSpaceHandle;
            pHandleIter = (HandleEntry *)hb;
            cent = 0;

            for (i = 0; i < hb->_occupiedEntries; ++i)
            {
                pHandleEntry = pHandleIter + (cent);
 
                handle = pHandleEntry->_handle;

                // Stored as raw handles; they are not resolved to objects here.
                threadStack.AddUserSpaceWaitHandle(handle);

                ++cent;
                if (cent == HANDLE_BLOCK_SIZE)
                {
                    pHandleIter = (HandleEntry *)*(Int64 *)((byte *)pHandleIter + HANDLE_BLOCK_NEXT_OFFSET);
                    cent = 0;
                }
            }

            debugStackFrameBuffer = &debugStackTrace->_debugStackFrameBuffer;
            pDebugStackFrameEntry = (DebugStackFrameEntry *)debugStackFrameBuffer;
            cent = 0;

            for (i = 0; i < debugStackFrameBuffer->_occupiedEntries; ++i)
            {
                entry = pDebugStackFrameEntry + (cent);
                method = new string(entry->_methodPtr);
                filename = new string(entry->_fileNamePtr);
                line = entry->_lineNumber;
                frame = &entry->_stackFrame;
                instructionOffset = (Int64)frame->InstructionOffset;
                frameOffset = (Int64)frame->FrameOffset;
                stackOffset = (Int64)frame->StackOffset;
                returnOffset = (Int64)frame->ReturnOffset;
                funcTableEntry = (Int64)frame->FuncTableEntry;
                frameNumber = (int)frame->FrameNumber;

                if (frame->Virtual != 0)
                {
                    isVirtual = true;
                }
                else
                {
                    isVirtual = false;
                }

                // New arrays are made for each frame, so frames never share parameter storage.
                parameters = new Int64[4];
                reserved = new Int64[6];

                parameters[0] = (Int64)frame->Params[0];
                parameters[1] = (Int64)frame->Params[1];
                parameters[2] = (Int64)frame->Params[2];
                parameters[3] = (Int64)frame->Params[3];

                // All six Reserved values are copied, as the four Params are above.
                for (j = 0; j < 6; ++j)
                {
                    reserved[j] = (Int64)frame->Reserved[j];
                }

                threadStack.AddFrame(
                    method,
                    filename,
                    line,
                    instructionOffset,
                    frameOffset,
                    stackOffset,
                    returnOffset,
                    funcTableEntry,
                    parameters,
                    reserved,
                    frameNumber,
                    isVirtual);

                cent++;
                if (cent == DEBUG_STACK_FRAME_BLOCK_SIZE)
                {
                    pDebugStackFrameEntry = (DebugStackFrameEntry *)*(Int64 *)(pDebugStackFrameEntry + DEBUG_STACK_FRAME_BLOCK_SIZE);
                    cent = 0;
                }
            }

        }
    }
}

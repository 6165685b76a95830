// Stand-in for the user-mode debugger engine (dbgeng): attaches to a running process, lists the
// threads that the description's stack elements name, and fills one DebugStackTrace per thread
// (its wait, owned and waited handles, frames); disposing detaches and frees the frames' strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using static TargetDescription;

[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
unsafe internal struct _DEBUG_STACK_FRAME
{
    internal UInt64 InstructionOffset;
    internal UInt64 ReturnOffset;
    internal UInt64 FrameOffset;
    internal UInt64 StackOffset;
    internal UInt64 FuncTableEntry;
    internal fixed UInt64 Params[4];
    internal fixed UInt64 Reserved[6];
    internal Int32 Virtual;
    internal UInt32 FrameNumber;
}

namespace UnmanagedInspector
{
    internal sealed class DebugEngineSession : NativeSession
    {
        private readonly List<XElement> r_threads;

        private DebugEngineSession(List<XElement> threads)
        {
            r_threads = threads;
        }

        internal static DebugEngineSession Attach(Int32 processId)
        {
            XElement root = Load();
            RequireRunning(processId);
            // Unlike an attach through the debugger engine, nothing is read from the process: the
            // threads are the description's stack elements, and the process id serves only to
            // check that the process is running.
            return new DebugEngineSession(root.Elements("stack").ToList());
        }

        internal Int32 GetNumberThreads()
        {
            return r_threads.Count;
        }

        unsafe internal void GetStackTrace(Int32 index, DebugStackTrace* trace)
        {
            XElement stack = r_threads[index];

            trace->_waitingOn = (Int32)Member<ThreadStackWaitingOn>(stack, "waitingOn");
            trace->_threadId = (Int32)Number(stack, "osThreadId");
            trace->_debugThreadId = (Int32)Number(stack, "debugThreadId");
            trace->_criticalSection = Number(stack, "critSecAddress");
            trace->_timeout = (Int32)Number(stack, "timeout");

            BlockChain owned = new BlockChain(this, trace->_ownedHandleSpace._block, sizeof(HandleEntry), 8, &trace->_ownedHandleSpace._occupiedEntries);
            foreach (XElement o in stack.Elements("owns"))
            {
                HandleEntry* entry = (HandleEntry*)owned.Next();
                entry->_handle = (Int32)Number(o, "handle");
                entry->_object = trace->_threadId;
            }

            BlockChain waits = new BlockChain(this, trace->_userSpaceHandle._block, sizeof(HandleEntry), 8, &trace->_userSpaceHandle._occupiedEntries);
            foreach (XElement w in stack.Elements("waits"))
            {
                HandleEntry* entry = (HandleEntry*)waits.Next();
                entry->_handle = (Int32)Number(w, "handle");
            }

            BlockChain frames = new BlockChain(this, trace->_debugStackFrameBuffer._block, sizeof(DebugStackFrameEntry), 0, &trace->_debugStackFrameBuffer._occupiedEntries);
            foreach (XElement f in stack.Elements("frame"))
            {
                DebugStackFrameEntry* entry = (DebugStackFrameEntry*)frames.Next();
                entry->_methodPtr = AllocateString(Text(f, "functionName"));
                entry->_fileNamePtr = AllocateString(Text(f, "fileName"));
                entry->_lineNumber = (Int32)Number(f, "lineNumber");
                entry->_stackFrame.InstructionOffset = (UInt64)Number(f, "instructionOffset");
                entry->_stackFrame.ReturnOffset = (UInt64)Number(f, "returnOffset");
                entry->_stackFrame.FrameOffset = (UInt64)Number(f, "frameOffset");
                entry->_stackFrame.StackOffset = (UInt64)Number(f, "stackOffset");
                entry->_stackFrame.FuncTableEntry = (UInt64)Number(f, "functTableEntry");
                entry->_stackFrame.Virtual = Flag(f, "isVirtual") ? 1 : 0;
                entry->_stackFrame.FrameNumber = (UInt32)Number(f, "frameNumber");
            }
        }
    }
}

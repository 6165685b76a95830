using System;

namespace UnmanagedInspector
{
    // Entries come in blocks of 63; the room of a 64th entry at the end of a block holds, in its
    // first field, the address of the next block. The buffers hold their first block inline.

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct ObjectEntry
    {
        internal const Int32 NameLength = 128;

        internal Int64 _address;
        internal Int16 _type;
        internal Int16 _size;
        internal Int32 _signalState;
        internal fixed char _name[NameLength];
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct ObjectBuffer
    {
        internal ObjectEntry* _first;
        internal Int32 _occupiedEntries;
    }

    /// <summary>
    /// 16 bytes; the next block's address is the 64th entry's _object, byte 1016 of the block.
    /// </summary>
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct HandleEntry
    {
        internal Int32 _handle;
        internal Int64 _object;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct HandleBuffer
    {
        internal fixed byte _block[64 * 16];
        internal Int32 _occupiedEntries;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct OwnedEntry
    {
        internal Int64 _sync;
        internal Int64 _thread;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct OwnedBuffer
    {
        internal fixed byte _block[64 * 16];
        internal Int32 _occupiedEntries;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct WaitBlockEntry
    {
        internal Int64 _waitBlockAddress;
        internal Int64 _objectAddress;
        internal Int64 _threadAddress;
        internal Int16 _waitKey;
        internal Int32 _waitType;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct WaitBlockBuffer
    {
        internal fixed byte _block[64 * 32];
        internal Int32 _occupiedEntries;
    }

    /// <summary>
    /// The kernel's wait state of one process. _handleThread pairs a thread's address (_object)
    /// with its id (_handle).
    /// </summary>
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct WaitSnapshot
    {
        internal Int32 _processId;
        internal Int64 _kProcess;
        internal ObjectBuffer _objects;
        internal HandleBuffer _handleUserSpace;
        internal OwnedBuffer _ownedObjects;
        internal HandleBuffer _handleThread;
        internal WaitBlockBuffer _wbb;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct DebugStackFrameEntry
    {
        internal char* _methodPtr;
        internal char* _fileNamePtr;
        internal Int32 _lineNumber;
        internal _DEBUG_STACK_FRAME _stackFrame;
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct DebugStackFrameBuffer
    {
        internal fixed byte _block[64 * 152];
        internal Int32 _occupiedEntries;
    }

    /// <summary>
    /// One thread as the debugger sees it. In _ownedHandleSpace, _object is the owning thread's OS
    /// id and _handle the handle it owns; _userSpaceHandle holds the handles it waits on.
    /// </summary>
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct DebugStackTrace
    {
        internal Int32 _waitingOn;
        internal Int32 _threadId;
        internal Int32 _debugThreadId;
        internal Int64 _criticalSection;
        internal Int32 _timeout;
        internal HandleBuffer _ownedHandleSpace;
        internal HandleBuffer _userSpaceHandle;
        internal DebugStackFrameBuffer _debugStackFrameBuffer;
    }
}

/*
 * Holds read-only snapshots of CLR threading state for lock analysis: sync blocks, thread stacks
 * with their frames, arguments and locals, and deadlock chains. A SyncBlockManager collects
 * SyncBlock records. Each ThreadStack claims, through AddOwnedSyncBlocks, the blocks whose owner
 * OS thread id equals its own. As frames arrive through AddFrame, it records at most one object
 * the thread waits on and does not own. DeadLock gathers DeadLockItem entries, each pairing a
 * ThreadStack with one object it owns and one it waits on. Ownership has to be loaded before
 * frames, because AddFrame filters waits against the owned list.
 */
using System;
using System.Collections.Generic;

namespace ClrInspector {
    /// <summary>
    /// One sync block record read from the target process. Every value is fixed at construction,
    /// and other classes in the assembly read the fields directly because there are no properties.
    /// </summary>
    public class SyncBlock {
        /// <summary>
        /// Address of the object the block is attached to. AddOwnedSyncBlocks copies it into the
        /// owning thread's owned list.
        /// </summary>
        internal readonly UInt64 r_object;
        internal readonly bool r_free;
        internal readonly UInt64 r_address;
        internal readonly UInt64 r_reserved;
        internal readonly UInt32 r_monitorheld;
        internal readonly UInt32 r_recursion;
        internal readonly UInt64 r_holdingThread;
        internal readonly UInt32 r_additionalThreadCount;
        internal readonly UInt64 r_appdomainAddress;
        internal readonly UInt32 r_syncblockCount;
        /// <summary>
        /// OS id of the owning thread, where zero means no owner. ThreadStack matches ownership on
        /// this value, not on r_clrThreadId.
        /// </summary>
        internal readonly UInt64 r_osThreadId;
        internal readonly UInt64 r_clrThreadId;
        /// <summary>
        /// Display name that is passed along with r_object when ownership is registered with the
        /// ThreadStackManager.
        /// </summary>
        internal readonly string r_objectName;

        internal SyncBlock(UInt64 Object, bool Free, UInt64 Address, UInt64 Reserved,
                            UInt32 Monitorheld, UInt32 Recursion, UInt64 HoldingThread, 
                            UInt32 AdditionalThreadCount, UInt64 AppdomainAddress, 
                            UInt32 SyncblockCount, UInt64 OsThreadId, UInt64 clrThreadId, 
                            string ObjectName) {
            r_object = Object;
            r_free = Free;
            r_address = Address;
            r_reserved = Reserved;
            r_monitorheld = Monitorheld;
            r_recursion = Recursion;
            r_holdingThread = HoldingThread;
            r_additionalThreadCount = AdditionalThreadCount;
            r_appdomainAddress = AppdomainAddress;
            r_syncblockCount = SyncblockCount;
            r_osThreadId = OsThreadId;
            r_clrThreadId = clrThreadId;
            r_objectName = ObjectName;
        }
    }

    /// <summary>
    /// Plain holder for the sync blocks of one snapshot. The list starts empty, is filled by code
    /// with internal access, and is read by ThreadStack.AddOwnedSyncBlocks.
    /// </summary>
    public class SyncBlockManager {
        internal readonly List<SyncBlock> r_syncBlocks;

        public SyncBlockManager() {
            r_syncBlocks = new List<SyncBlock>();
        }
    }

    /// <summary>
    /// One argument of a stack frame, with its position, name, stack address and value, all fixed
    /// once built.
    /// </summary>
    public class ThreadStackFrameArg {
        internal readonly Int32 r_Index;
        internal readonly string r_Name;
        internal readonly UInt64 r_Address;
        internal readonly UInt64 r_Value;
        public ThreadStackFrameArg(int index, string name, ulong address, ulong value) {
            r_Index = index;
            r_Name = name;
            r_Address = address;
            r_Value = value;
        }

        public Int32 Index {
            get {
                return r_Index;
            }
        }

        public string Name {
            get {
                return r_Name;
            }
        }

        public UInt64 Address {
            get {
                return r_Address;
            }
        }

        public UInt64 Value {
            get {
                return r_Value;
            }
        }
    }

    /// <summary>
    /// One local of a stack frame. Unlike ThreadStackFrameArg it has no properties, so its fields
    /// can only be read inside the assembly, and r_IsClrRegister is stored as given and not used
    /// here.
    /// </summary>
    public class ThreadStackFrameLocal {
        internal readonly Int32 r_Index;
        internal readonly bool r_IsClrRegister;
        internal readonly string r_Name;
        internal readonly UInt64 r_Value;
        internal readonly UInt64 r_Address;

        public ThreadStackFrameLocal(int index, bool isClrRegister, string name,
                                     ulong value, ulong address) {
            r_Index = index;
            r_IsClrRegister = isClrRegister;
            r_Name = name;
            r_Value = value;
            r_Address = address;
        }    
    }

    /// <summary>
    /// The walk status of one frame as the CLR data access reports it.
    /// </summary>
    public enum ThreadStackFrameStatus {
        Ok = 0,
    }

    /// <summary>
    /// One frame of a thread stack. Scalar fields are fixed at construction. The argument and local
    /// lists start empty and grow through AddArg and AddLocal, independently of r_ArgCount and
    /// r_LocalsCount, which only hold the counts passed in.
    /// </summary>
    public class ThreadStackFrame {
        internal readonly UInt32 r_Esp;
        internal readonly UInt32 r_Eip;
        internal readonly UInt64 r_Address;
        internal readonly UInt64 r_StackHeaderOffset;
        /// <summary>
        /// Object address this frame waits on, or zero when it waits on nothing.
        /// ThreadStack.AddFrame reads it through WaitingOn.
        /// </summary>
        internal readonly UInt64 r_WaitingOn;
        internal readonly bool r_InMonitorEnter;
        internal readonly bool r_Managed;
        internal readonly Int32 r_ArgCount;
        internal readonly Int32 r_LocalsCount;
        internal readonly string r_FrameName;
        internal readonly string r_MethodName;
        internal readonly string r_WatingOnName;
        internal readonly string r_ModuleFileName;
        internal readonly string r_FileName;
        internal readonly UInt32 r_Line;
        internal readonly ThreadStackFrameStatus r_Status;

        internal readonly List<ThreadStackFrameArg> r_FrameArgs;
        internal readonly List<ThreadStackFrameLocal> r_FrameLocals;

        internal ThreadStackFrame(uint esp, uint eip, ulong address, ulong waitingOn,
                                    bool inMonitorEnter, bool managed,
                                        int argCount, int localsCount, string frameName,
                                            string methodName, string waitingOnName,
                                                string fileName, uint line,
                                                    string moduleFileName,
                                                        ThreadStackFrameStatus status,
                                                            ulong stackHeaderOffset) {
            r_Esp = esp;
            r_Eip = eip;
            r_Address = address;
            r_WaitingOn = waitingOn;
            r_InMonitorEnter = inMonitorEnter;
            r_Managed = managed;
            r_ArgCount = argCount;
            r_LocalsCount = localsCount;
            r_FrameName = frameName;
            r_MethodName = methodName;
            r_WatingOnName = waitingOnName;
            r_Status = status;
            r_FileName = fileName;
            r_Line = line;
            r_ModuleFileName = moduleFileName;
            r_StackHeaderOffset = stackHeaderOffset;
            r_FrameArgs = new List<ThreadStackFrameArg>();
            r_FrameLocals = new List<ThreadStackFrameLocal>();
        }

        public UInt32 Esp {
            get {
                return r_Esp;
            }
        }

        public UInt32 Eip {
            get {
                return r_Eip;
            }
        }

        public UInt64 Address {
            get {
                return r_Address;
            }
        }

        public UInt64 WaitingOn {
            get {
                return r_WaitingOn;
            }
        }

        /// <summary>
        /// Exposes the stack header offset under a shorter name.
        /// </summary>
        public UInt64 Offset {
            get {
                return r_StackHeaderOffset;
            }
        }

        public bool InMonitorEnter {
            get {
                return r_InMonitorEnter;
            }
        }

        public bool Managed {
            get {
                return r_Managed;
            }
        }

        /// <summary>
        /// Casts the signed count. In the default unchecked context a negative count such as -1
        /// reads back as 4294967295, and LocalsCount behaves the same way.
        /// </summary>
        public UInt32 ArgCount {
            get {
                return (UInt32)r_ArgCount;
            }
        }

        public UInt32 LocalsCount {
            get {
                return (UInt32)r_LocalsCount;
            }
        }

        public string FrameName {
            get {
                return r_FrameName;
            }
        }

        public string MethodName {
            get {
                return r_MethodName;
            }
        }

        public string WatingOnName {
            get {
                return r_WatingOnName;
            }
        }

        public string FileName {
            get {
                return r_FileName;
            }
        }

        public UInt32 Line {
            get {
                return r_Line;
            }
        }

        public string ModuleFileName {
            get {
                return r_ModuleFileName;
            }
        }

        public ThreadStackFrameStatus Status {
            get {
                return r_Status;
            }
        }

        /// <summary>
        /// Returns the text after the last backslash of the module path, so C:\bin\app.dll gives
        /// app.dll. An empty path, or one with no backslash, comes back unchanged. A path ending in
        /// a backslash gives an empty string, and a null path throws when Length is read.
        /// </summary>
        public string ModuleName {
            get {
                Int32 startIndex;
                string retVal;
                Int32 stringLength = r_ModuleFileName.Length;
                if (stringLength == 0) {
                    retVal = r_ModuleFileName;
                } else {
                    startIndex = r_ModuleFileName.LastIndexOf("\\");
                    // LastIndexOf returns -1 when there is no backslash, so the lower bound
                    // catches that case; the upper bound holds for any index that was found.
                    if (startIndex >= 0 && startIndex < stringLength) {
                        // Takes every character after the separator. For C:\bin\app.dll, 14
                        // characters with the last backslash at 6, the substring starts at 7 and
                        // takes 14 - 6 - 1 = 7 characters.
                        retVal = r_ModuleFileName.Substring(startIndex + 1,
                                                    stringLength - startIndex - 1);
                    } else {
                        retVal = r_ModuleFileName;
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Appends without comparing against r_ArgCount, so the list length and that count can
        /// differ.
        /// </summary>
        internal void AddArg(ThreadStackFrameArg arg) {
            r_FrameArgs.Add(arg);
        }

        internal void AddLocal(ThreadStackFrameLocal arg) {
            r_FrameLocals.Add(arg);
        }
    }

    /// <summary>
    /// Stack of one managed thread, with the objects it owns and the single object it waits on.
    /// </summary>
    public class ThreadStack {
        internal readonly UInt32 r_CorThreadId;
        internal readonly UInt32 r_OsThreadId;
        internal readonly UInt64 r_DomainId;

        internal readonly List<ThreadStackFrame> r_ThreadStackFrames;
        internal readonly List<UInt64> r_SyncBlockObjectsOwned;

        internal readonly string r_DomainName;

        /// <summary>
        /// Zero means the thread waits on nothing. It is set at most once, by AddFrame.
        /// </summary>
        internal UInt64 _SyncBlockObjectWaitedOn;
        internal string _SyncBlockObjectWaitedOnName;

        internal ThreadStack(UInt32 corThreadId, UInt32 osThreadId,
                                UInt64 domainId, string domainName) {
            r_ThreadStackFrames = new List<ThreadStackFrame>();
            r_SyncBlockObjectsOwned = new List<UInt64>();
            _SyncBlockObjectWaitedOn = UInt64.MinValue;
            r_CorThreadId = corThreadId;
            r_OsThreadId = osThreadId;
            r_DomainId = domainId;
            r_DomainName = domainName;
        }

        /// <summary>
        /// Appends the frame. When the frame waits on a nonzero object that the thread is not
        /// recorded as owning, that object becomes the one waited on. Once a waited object is set,
        /// any later frame that passes the same test throws ArgumentException, even one waiting on
        /// the same address; frames waiting on 0x2000 and then 0x3000 throw on the second. The
        /// frame is already in the list when the exception is raised.
        /// </summary>
        internal void AddFrame(ThreadStackFrame frame) {
            r_ThreadStackFrames.Add(frame);
            UInt64 wait = frame.WaitingOn;
            // The ownership check means a wait on an object this thread already holds is not
            // counted. That only works if AddOwnedSyncBlocks has run before the frames are added.
            if (wait != 0 && !r_SyncBlockObjectsOwned.Contains(wait) ) {
                if (_SyncBlockObjectWaitedOn != 0) {
                    throw new ArgumentException("Thread is already waiting on a SyncBlock");
                }
                _SyncBlockObjectWaitedOn = wait;
                _SyncBlockObjectWaitedOnName = frame.WatingOnName;
            }
        }

        /// <summary>
        /// Registers the thread with the ThreadStackManager under its CLR thread id. It then scans
        /// every sync block and claims each one whose OS thread id equals this thread's, adding the
        /// object both to SyncBlockObjectsOwned and to the manager. Nothing is checked before
        /// adding, so a second call puts duplicate entries in SyncBlockObjectsOwned.
        /// </summary>
        internal void AddOwnedSyncBlocks(SyncBlockManager sbm, ThreadStackManager tsm) {
            tsm.AddOwnedObject(r_CorThreadId, "this", this);
            r_SyncBlockObjectsOwned.Add(r_CorThreadId);

            foreach (SyncBlock s in sbm.r_syncBlocks) {
                // Ownership is matched by OS thread id. A block whose owner id is zero, free or
                // unowned, belongs to no thread, not to one whose OS id is also zero.
                if (s.r_osThreadId != 0 && s.r_osThreadId == r_OsThreadId) {
                    r_SyncBlockObjectsOwned.Add(s.r_object);
                    tsm.AddOwnedObject(s.r_object, s.r_objectName, this);
                }
            }
        }

        public UInt32 CorThreadId {
            get {
                return r_CorThreadId;
            }
        }

        public UInt32 OsThreadId {
            get {
                return r_OsThreadId;
            }
        }

        public UInt64 DomainId {
            get {
                return r_DomainId;
            }
        }

        public string DomainName {
            get {
                return r_DomainName;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller that changes it changes this stack.
        /// </summary>
        public List<ThreadStackFrame> Frames {
            get {
                return r_ThreadStackFrames;
            }
        }

        public List<UInt64> SyncBlockObjectsOwned {
            get {
                return r_SyncBlockObjectsOwned;
            }
        }

        public UInt64 SyncBlockObjectWaitedOn {
            get {
                return _SyncBlockObjectWaitedOn;
            }
        }

        public string SyncBlockObjectWaitedOnName {
            get {
                return _SyncBlockObjectWaitedOnName;
            }
        }
    }

    /// <summary>
    /// One link of a deadlock chain: a thread, one object it owns and the object it waits on.
    /// </summary>
    public class DeadLockItem {
        internal readonly ThreadStack r_threadStack;
        internal readonly UInt64 r_objectOwned;
        internal readonly UInt64 r_objectWaitingOn;

        public DeadLockItem(ThreadStack threadStack, UInt64 objectOwned, UInt64 objectWaitingOn) {
            r_threadStack = threadStack;
            r_objectOwned = objectOwned;
            r_objectWaitingOn = objectWaitingOn;
        }

        public ThreadStack Stack {
            get {
                return r_threadStack;
            }
        }

        public UInt64 ObjectOwned {
            get {
                return r_objectOwned;
            }
        }

        public UInt64 ObjectWaitingOn {
            get {
                return r_objectWaitingOn;
            }
        }
    }

    /// <summary>
    /// Collects the items of one deadlock in the order Add is called. Items returns the live list.
    /// </summary>
    public class DeadLock {
        internal readonly List<DeadLockItem> r_items;

        public DeadLock() {
            r_items = new List<DeadLockItem>();
        }

        public List<DeadLockItem> Items {
            get {
                return r_items;
            }
        }

        internal void Add(DeadLockItem item) {
            r_items.Add(item);
        }
    }
}

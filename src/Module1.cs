/*
 * Tracks load and unload state for a module that mixes native and managed code, along with the
 * helpers that state relies on. LoadNativeModule counts the module in moduleLoadCount before core
 * initialization. ReleaseAfterFailure and OnAppDomainUnload decrement that count and finish
 * unloading only when it reaches zero. Slots holding an Int32 GCHandle value point at a managed
 * object, either the current failure message or a Process. A lazily created lock object, counted
 * by lockScopeCount, backs the exit lists, and a list of locale facets is torn down at module
 * exit. The remaining members answer data-target queries about a live process.
 */
using System;

partial class Module1 {
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean HasDllMainReason() {
        // The all-ones 32-bit value means no DllMain reason has been recorded. Any other value
        // counts as present.
        return __native_dllmain_reason != UInt32.MaxValue;
    }

    /// <summary>
    /// Reason 1 counts as process attach and 0 as process detach. IsOtherModuleState tests the same
    /// two values.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean IsProcessAttach() {
        return __native_dllmain_reason == 1;
    }

    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean IsProcessDetach() {
        return __native_dllmain_reason == 0;
    }

    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean HasVcclritReason() {
        // Uses the same all-ones sentinel as the DllMain reason: it means no vcclrit reason is
        // recorded.
        return __native_vcclrit_reason != UInt32.MaxValue;
    }

    /// <summary>
    /// True when no DllMain reason is recorded, when a vcclrit reason is recorded, or when the
    /// DllMain reason is neither 1 nor 0. It is false only for a recorded attach or detach with no
    /// vcclrit reason. Reason 2 with no vcclrit reason gives true through the last test.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean IsOtherModuleState() {
        if (__native_dllmain_reason == UInt32.MaxValue)
            return true;
        if (__native_vcclrit_reason != UInt32.MaxValue)
            return true;
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// Returns 0 for any cookie without reading it.
    /// </summary>
    unsafe internal static Int32 NoOpCallback(void* cookie) {
        System.GC.KeepAlive(Int32.MaxValue);
        return 0;
    }

    /// <summary>
    /// Cleanup is chosen only while the native startup state is still uninitialized, and only when
    /// the module is either in another state without managed initialization or detaching without
    /// native initialization. Since &amp;&amp; binds tighter than ||, each pair is tested as a unit
    /// before the startup-state check.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean ShouldRunExitCleanup() {
        return (IsOtherModuleState() && !managedInitialized || IsProcessDetach() && !nativeInitialized) &&
               __native_startup_state == __enative_startup_state.__uninitialized;
    }
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean IsInitialized() {
        return moduleInitialized;
    }

    internal static void ResetExitCounter() {
        retryCount = 0;
    }

    internal static void ResetExitGuard() {
        exitGuard = 0;
    }

    internal static void ClearPendingFlag() {
        isCancelled = false;
    }

    /// <summary>
    /// Each Reset*State method restores one Progress.State field to its default value and touches
    /// no other state.
    /// </summary>
    internal static void ResetTertiaryState() {
        tertiaryState = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetSecondaryState() {
        secondaryState = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetFinalState() {
        finalState = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetPrimaryState() {
        primaryState = default(CrtImplementationDetails.Progress.State);
    }

    /// <summary>
    /// Stores the failure message in the handle slot before calling InitializeDefaultDomain. If
    /// that call throws, a caller reading the slot gets a message naming this step.
    /// </summary>
    unsafe internal static void ReportModuleLoadFailure(CrtImplementationDetails.LanguageSupport* languageSupport) {
        SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// Follows the same pattern: the message names unload registration, and then OnAppDomainUnload
    /// is subscribed.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute, System.Diagnostics.DebuggerNonUserCodeAttribute]
    unsafe internal static void RegisterUnloadHandler(CrtImplementationDetails.LanguageSupport* languageSupport) {
        SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadEvent(new System.EventHandler(OnAppDomainUnload));
    }

    internal static void InvokeAppExitCallback() {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback, then clears the initialization flags. The native shutdown and
    /// startup-state reset happen only if crtInitialized was set, so a second call skips _cexit
    /// unless that flag was set again. The cookie is not read, and 0 is returned.
    /// </summary>
    unsafe internal static Int32 RunExitCleanup(void* cookie) {
        _exit_callback();
        managedInitialized = false;
        if (crtInitialized) {
            _cexit();
            __native_startup_state = default(__enative_startup_state);
            crtInitialized = false;
        }
        nativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// Acts only when retryCount is nonzero and this call is the first to swap exitGuard from 0 to
    /// 1. Later unload events do nothing until ResetExitGuard clears the guard. A qualifying event
    /// drops one load count and runs the app exit callback. Only a caller that takes the count to
    /// zero completes the unload, so with two loads counted the event leaves one and skips
    /// CompleteModuleUnload.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Runtime.ConstrainedExecution.PrePrepareMethodAttribute]
    internal static void OnAppDomainUnload(System.Object source, System.EventArgs arguments) {
        if (retryCount != 0 && System.Threading.Interlocked.Exchange(ref exitGuard, 1) == 0) {
            // The decrement result is captured before the callback runs, so the decision rests on
            // this caller's own decrement even if another thread changes the count in the
            // meantime.
            System.Boolean isLast = (System.Threading.Interlocked.Decrement(ref moduleLoadCount) == 0);
            _app_exit_callback();
            if (isLast)
                CompleteModuleUnload();
        }
    }

    /// <summary>
    /// Undoes the count taken by LoadNativeModule after initialization fails. Any exception from
    /// the callback or the unload goes to ThrowUnloadFailure together with the original failure, so
    /// both reach the caller.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void ReleaseAfterFailure(CrtImplementationDetails.LanguageSupport* languageSupport, System.Exception innerException) {
        try {
            System.Boolean isLast = (System.Threading.Interlocked.Decrement(ref moduleLoadCount) == 0);
            InvokeAppExitCallback();
            if (isLast)
                CompleteModuleUnload();
        }
        catch (System.Exception ex) {
            ThrowUnloadFailure(innerException, ex);
        }
    }

    /// <summary>
    /// Sets a generic failure message, counts the module, then runs core initialization, which may
    /// overwrite the message with one for a narrower step. On failure, the count is released only
    /// if it was taken. ThrowLoadFailure receives whatever message the slot holds at that moment,
    /// together with the exception.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void LoadNativeModule(CrtImplementationDetails.LanguageSupport* languageSupport) {
        System.Boolean flag = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try {
            SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment is placed in a finally so a thread abort cannot fall between the
            // increment and setting flag. That keeps the count and the flag consistent for the
            // catch block.
            try {}
            finally {
                System.Threading.Interlocked.Increment(ref moduleLoadCount);
                flag = true;
            }
            InitializeModuleCore(languageSupport);
        }
        catch (System.Exception ex) {
            if (flag)
                ReleaseAfterFailure(languageSupport, ex);
            ThrowLoadFailure(GetHandleMessage((HandleSlot*)languageSupport), ex);
        }
    }

    /// <summary>
    /// Allocates an empty GCHandle into the slot. The handle stays allocated until FreeHandleSlot
    /// frees it.
    /// </summary>
    unsafe internal static CrtImplementationDetails.LanguageSupport* InitHandleSlot(CrtImplementationDetails.LanguageSupport* languageSupport) {
        AllocateGcHandle((HandleSlot*)languageSupport);
        return languageSupport;
    }

    unsafe internal static void FreeHandleSlot(CrtImplementationDetails.LanguageSupport* languageSupport) {
        FreeGcHandle((HandleSlot*)languageSupport);
    }

    /// <summary>
    /// The handle starts with no target, and SetHandleMessage fills it later. Only the ToInt32
    /// value is stored, and every reader in this class rebuilds the handle from those four bytes of
    /// the slot.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static HandleSlot* AllocateGcHandle(HandleSlot* slot) {
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(Int32*)slot = handle.ToInt32();
        return slot;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot, so a stale value is not read back as a live handle. A
    /// second call then fails when it converts the zero value to a GCHandle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void FreeGcHandle(HandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Free();
        *(Int32*)slot = 0;
    }

    /// <summary>
    /// Replaces the handle's target, so only the latest message is kept. The slot must already hold
    /// a handle from AllocateGcHandle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static HandleSlot* SetHandleMessage(HandleSlot* slot, System.String message) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Target = message;
        return slot;
    }

    /// <summary>
    /// Returns the current target as a string, which is null if no message was set.
    /// </summary>
    unsafe internal static System.String GetHandleMessage(HandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        return (System.String)gcHandle.Target;
    }

    [System.Runtime.CompilerServices.SpecialName]
    unsafe internal static std._Container_base_aux* AssignContainerBase(std._Container_base_aux* left, std._Container_base_aux* right) {
        return left;
    }

    /// <summary>
    /// Reads the message text from a buffer at a fixed 12-byte offset inside the error object.
    /// GetRuntimeErrorWhat uses the same offset.
    /// </summary>
    unsafe internal static System.SByte* GetLogicErrorWhat(std.logic_error* error) {
        return GetBufferText((std.StdMessageBuffer*)((byte*)error + 12));
    }

    unsafe internal static System.SByte* GetRuntimeErrorWhat(std.runtime_error* error) {
        return GetBufferText((std.StdMessageBuffer*)((byte*)error + 12));
    }

    /// <summary>
    /// Registers pf to run at module exit. A nonzero result from the registration leads to abort.
    /// </summary>
    unsafe internal static void _AtModuleExit_m(delegate*<void> pf) {
        if (_atexit_m_appdomain(pf) != 0)
            abort();
    }

    /// <summary>
    /// Writes the next-node pointer at offset 0 and the facet pointer at offset 4. AddFacet writes
    /// the same layout, and _Fac_tidy_m walks it.
    /// </summary>
    unsafe internal static std._Fac_node* InitFacetNode(std._Fac_node* node, std._Fac_node* _Nextarg, std.locale.facet* _Facptrarg) {
        *(std._Fac_node**)node = _Nextarg;
        *(std.locale.facet**)((byte*)node + 4) = _Facptrarg;
        return node;
    }

    /// <summary>
    /// Destroys every node of the facet list while holding the facet lock. The head is advanced
    /// before each node is destroyed, so the next pointer is read while the node is still valid.
    /// The lock is released in the outer finally only if it was taken, which the flag, set inside a
    /// finally, records.
    /// </summary>
    unsafe internal static void _Fac_tidy_m() {
        std._Fac_node* node;
        System.Int32 lockKind = 0;
        System.Boolean flag = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try {}
            finally {
                EnterFacetLock(lockKind);
                flag = true;
            }
            while (facetListHead != null) {
                node = facetListHead;
                facetListHead = *(std._Fac_node**)facetListHead;
                DestroyFacetNode(node, 1);
            }
        }
        finally {
            if (flag)
                LeaveFacetLock(lockKind);
        }
    }
    
    /// <summary>
    /// Releases the node's members, and frees the node itself only when bit 0 of flags is set. The
    /// same pointer is returned either way.
    /// </summary>
    unsafe internal static void* DestroyFacetNode(std._Fac_node* node, System.UInt32 flags) {
        ReleaseFacetNodeMembers(node);
        if ((flags & 1) != 0)
            delete(node);
        return node;
    }

    /// <summary>
    /// Pushes a new node holding facet onto the front of the list. An empty list at entry also
    /// registers _Fac_tidy_m for module exit, so the teardown is registered each time the list goes
    /// from empty to nonempty.
    /// </summary>
    unsafe internal static void AddFacet(std.locale.facet* facet) {
        if (facetListHead == null) {
            _AtModuleExit_m(&_Fac_tidy_m);
        }
        // The 8-byte allocation holds the two 4-byte fields written below, the next pointer and
        // the facet pointer.
        std._Fac_node* node = (std._Fac_node*)@new(8);
        System.Boolean flag = false;
        std._Fac_node* head;
        try {
            if (node != null) {
                *(std._Fac_node**)node = facetListHead;
                *(std.locale.facet**)((byte*)node + 4) = facet;
                head = node;
                flag = true;
            }
            else {
                head = null;
                flag = true;
            }
        }
        finally {
            if (!flag)
                delete(node);
        }
        facetListHead = head;
    }

    [System.Runtime.CompilerServices.SpecialName]
    unsafe internal static std.StdValueBase* AssignStdValue(std.StdValueBase* left, std.StdValueBase* right) {
        return left;
    }

    /// <summary>
    /// Rebuilds a GCHandle from the stored value and returns it boxed, or returns null when no
    /// handle is stored.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static System.ValueType GetSyncObject() {
        if (lockObjectHandle != null) {
            System.IntPtr handle = new System.IntPtr(lockObjectHandle);
            return System.Runtime.InteropServices.GCHandle.FromIntPtr(handle);
        }
        else
            return null;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void SetSyncObject(System.Object value) {
        // The lock object handle is cleared before the new lock object is stored, so GetSyncObject
        // does not return a handle to an older object.
        lockObjectHandle = 0;
        StoreLockObject(value);
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean HasLockObject() {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object on first entry, restarts lockScopeCount at zero, then counts this
    /// entry. Each entry needs a matching ExitLockScope or ReleaseLockScope, and the object is
    /// destroyed when the count returns to zero. Two entries followed by two exits destroy it on
    /// the second exit.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void EnterLockScope() {
        if (!HasLockObject()) {
            System.Object obj = new System.Object();
            lockObjectHandle = 0;
            StoreLockObject(obj);
            lockScopeCount = 0;
        }
        lockScopeCount = lockScopeCount + 1;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    internal static void ExitLockScope() {
        lockScopeCount = lockScopeCount - 1;
        if (lockScopeCount == 0)
            DestroyLockObject();
    }

    /// <summary>
    /// Does not check that a lock object exists first. If none exists, Monitor.Enter receives null
    /// and throws.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    internal static void EnterLock() {
        System.Threading.Monitor.Enter(GetLockObject());
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    internal static void ExitLock() {
        System.Threading.Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Enters the monitor only when a lock object exists and reports whether it did, so the caller
    /// knows whether a TryExitLock must follow.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean TryEnterLock() {
        System.Boolean result = false;
        if (HasLockObject()) {
            System.Threading.Monitor.Enter(GetLockObject());
            result = true;
        }
        return result;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean TryExitLock() {
        System.Boolean result = false;
        if (HasLockObject()) {
            System.Threading.Monitor.Exit(GetLockObject());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Enters one lock scope, creating the object if needed, and reports whether the object exists.
    /// Each call adds to lockScopeCount, so each one needs a later ReleaseLockScope.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static System.Boolean EnsureLockCreated() {
        EnterLockScope();
        return HasLockObject();
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    internal static void ReleaseLockScope() {
        lockScopeCount = lockScopeCount - 1;
        if (lockScopeCount == 0)
            DestroyLockObject();
    }

    /// <summary>
    /// Allocates 128 bytes of unmanaged memory for 32 entries of 4 bytes each. It stores the
    /// encoded start as both begin and end, so the list starts empty. Returns 1 when the list is
    /// set up and 0 when no lock object could be had.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static int _initatexit_m() {
        Int32 ret_value = 0;
        if (EnsureLockCreated()) {
            System.IntPtr memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            exitListBegin = (delegate*<void>*)_encode_pointer(memory.ToPointer());
            exitListEnd = exitListBegin;
            exitListCapacity = 32;
            ret_value = 1;
        }
        return ret_value;
    }

    /// <summary>
    /// Sets up the app-domain exit list in the same way.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static int _initatexit_app_domain() {
        if (EnsureLockCreated()) {
            System.IntPtr memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(memory.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static System.ModuleHandle GetThisModuleHandle() {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the passed pointer value as a metadata token of this module, resolves it to a method
    /// handle and returns that method's native entry point.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken) {
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }

    /// <summary>
    /// Passes the target through CastToUnknown, which returns its argument unchanged, then returns
    /// the target.
    /// </summary>
    unsafe internal static ICLRDataTarget* CastDataTarget(ICLRDataTarget* target) {
        CastToUnknown((IUnknown*)target);
        return target;
    }

    unsafe internal static IUnknown* CastToUnknown(IUnknown* unknown) {
        return unknown;
    }

    unsafe internal static System.UInt32 GetConstantOne(LiveCLRDataTarget* target) {
        return 1;
    }

    unsafe internal static System.UInt32 GetConstantZero(LiveCLRDataTarget* target) {
        return 0;
    }

    /// <summary>
    /// Picks the machine code from the PROCESSOR_ARCHITECTURE variable of the current process, not
    /// of the target. Each of the three recognized values writes a fixed code and returns 0. Any
    /// other value, including an unset variable, returns a negative failure code and leaves
    /// machineType unwritten.
    /// </summary>
    unsafe internal static Int32 GetMachineType(LiveCLRDataTarget* target, System.UInt32* machineType) {
        System.String envVar = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        Int32 ret_value = 0;
        if (envVar == "x86")
            *(Int32*)machineType = 0x14c;
        else if (envVar == "AMD64")
            *(Int32*)machineType = 0x8664;
        else if (envVar == "IA64")
            *(Int32*)machineType = 0x200;
        else
            ret_value = -2147467259;
        return ret_value;
    }

    unsafe internal static Int32 GetPointerSize(LiveCLRDataTarget* target, System.UInt32* pointerSize) {
        *(Int32*)pointerSize = 4;
        return 0;
    }

    /// <summary>
    /// Gets the target Process from the handle slot 4 bytes into the data target. For each module
    /// it compares imagePath first with the full path and then with the bare file name. The first
    /// match writes its base address and returns 0, and no match returns a negative failure code.
    /// The comparison is exact and case-sensitive, so a path that differs only in case finds
    /// nothing.
    /// </summary>
    unsafe internal static Int32 GetModuleBaseAddress(LiveCLRDataTarget* target, System.Char* imagePath, System.UInt64* baseAddress) {
        System.String fileName = new System.String(imagePath);
        System.Diagnostics.Process process = GetProcessTarget((ProcessHandleSlot*)((byte*)target + 4));
        foreach (System.Diagnostics.ProcessModule processModule in process.Modules) {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(processModule.FileName);
            if (fileInfo.FullName == fileName || fileInfo.Name == fileName) {
                *(Int64*)baseAddress = processModule.BaseAddress.ToInt64();
                return 0;
            }
        }
        return -2147024809;
    }

    unsafe internal static Int32 ReadVirtualMemory(LiveCLRDataTarget* target, System.UInt64 address, System.Byte* buffer, System.UInt32 bytesRequested, System.UInt32* bytesWritten) {
        return -2147467263;
    }

    unsafe internal static Int32 GetThreadRegister(LiveCLRDataTarget* target, System.UInt32 threadID, System.UInt32 index, System.UInt64* value) {
        return -2147467263;
    }

    unsafe internal static Int32 SetThreadRegister(LiveCLRDataTarget* target, System.UInt32 threadID, System.UInt32 index, System.UInt64 value) {
        return -2147467263;
    }

    unsafe internal static Int32 GetCurrentThreadIdentifier(LiveCLRDataTarget* target, System.UInt32* threadID) {
        return -2147467263;
    }

    unsafe internal static Int32 GetThreadContext(LiveCLRDataTarget* target, System.UInt32 threadID, System.UInt32 contextSize, System.Byte* context) {
        return -2147467263;
    }

    unsafe internal static Int32 ProcessRequest(LiveCLRDataTarget* target, System.UInt32 reqCode, System.UInt32 inBufferSize, System.Byte* inBuffer, System.UInt32 outBufferSize, System.Byte* outBuffer) {
        return -2147024809;
    }

    /// <summary>
    /// Same pattern as AllocateGcHandle, for a slot that later holds a Process set through
    /// SetProcessTarget.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static ProcessHandleSlot* AllocateProcessHandle(ProcessHandleSlot* slot) {
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(Int32*)slot = handle.ToInt32();
        return slot;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot, as FreeGcHandle does for message slots.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static void FreeProcessHandle(ProcessHandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Free();
        *(Int32*)slot = 0;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute]
    unsafe internal static ProcessHandleSlot* SetProcessTarget(ProcessHandleSlot* slot, System.Diagnostics.Process process) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Target = process;
        return slot;
    }

    /// <summary>
    /// Returns the Process set by SetProcessTarget, or null if none was set.
    /// </summary>
    unsafe internal static System.Diagnostics.Process GetProcessTarget(ProcessHandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(Int32*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        return (System.Diagnostics.Process)gcHandle.Target;
    }

    /// <summary>
    /// Disposes the target's members, then frees the target itself only when bit 0 of flags is set.
    /// The pointer is returned either way.
    /// </summary>
    unsafe internal static void* DestroyDataTarget(LiveCLRDataTarget* target, System.UInt32 flags) {
        DisposeDataTargetMembers(target);
        if ((flags & 1) != 0)
            delete(target);
        return target;
    }
}

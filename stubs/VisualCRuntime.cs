// Stand-in for the Visual C++ runtime that the mixed-mode module linked (the CRT's module startup,
// exit lists and locks, and the STL types the module names). Written from the module's own calls:
// native memory comes from the process heap, and the exit lists are plain pointer arrays.
using System;
using System.Runtime.InteropServices;

partial class Module1 {
    internal static uint __native_dllmain_reason = 4294967295;
    internal static uint __native_vcclrit_reason = 4294967295;
    internal static bool managedInitialized;
    internal static bool nativeInitialized;
    internal static bool crtInitialized;
    internal static bool moduleInitialized;
    internal static bool isCancelled;
    internal static __enative_startup_state __native_startup_state;
    internal static int retryCount;
    internal static int exitGuard;
    internal static int moduleLoadCount;
    internal static int lockObjectHandle;
    internal static int lockScopeCount;
    internal static int exitListCapacity;
    internal static int __exit_list_size_app_domain;
    internal static CrtImplementationDetails.Progress.State primaryState;
    internal static CrtImplementationDetails.Progress.State secondaryState;
    internal static CrtImplementationDetails.Progress.State tertiaryState;
    internal static CrtImplementationDetails.Progress.State finalState;
    unsafe internal static std._Fac_node* facetListHead;
    unsafe internal static delegate*<void>* exitListBegin;
    unsafe internal static delegate*<void>* exitListEnd;
    unsafe internal static delegate*<void>* __onexitbegin_app_domain;
    unsafe internal static delegate*<void>* __onexitend_app_domain;

    private static readonly object s_facetLock = new object();
    private static object s_lockObject;

    unsafe internal static void* @new(uint size) {
        return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
    }

    unsafe internal static void delete(void* memory) {
        Marshal.FreeHGlobal((IntPtr)memory);
    }

    /// <summary>
    /// Ends the process through Environment.FailFast, whereas the CRT's abort raises SIGABRT first,
    /// so no signal handler runs here.
    /// </summary>
    internal static void abort() {
        Environment.FailFast("abort() was called");
    }

    /// <summary>
    /// Returns the pointer unchanged, whereas the CRT's _encode_pointer mixes it with a per-process
    /// cookie; the exit lists here therefore hold plain function pointers.
    /// </summary>
    unsafe internal static void* _encode_pointer(void* pointer) {
        return pointer;
    }

    /// <summary>
    /// Returns non-zero when the app-domain exit list was never set up; a full list doubles.
    /// </summary>
    unsafe internal static int _atexit_m_appdomain(delegate*<void> function) {
        if (__onexitbegin_app_domain == null)
            return 1;
        Int32 count = (Int32)(__onexitend_app_domain - __onexitbegin_app_domain);
        if (count == __exit_list_size_app_domain) {
            __exit_list_size_app_domain = __exit_list_size_app_domain * 2;
            IntPtr grown = Marshal.ReAllocHGlobal((IntPtr)__onexitbegin_app_domain, (IntPtr)(__exit_list_size_app_domain * sizeof(delegate*<void>)));
            __onexitbegin_app_domain = (delegate*<void>*)grown.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain + count;
        }
        *__onexitend_app_domain = function;
        __onexitend_app_domain = __onexitend_app_domain + 1;
        return 0;
    }

    unsafe internal static void _app_exit_callback() {
        CallExitList(__onexitbegin_app_domain, __onexitend_app_domain);
    }

    unsafe internal static void _exit_callback() {
        CallExitList(exitListBegin, exitListEnd);
    }

    unsafe private static void CallExitList(delegate*<void>* begin, delegate*<void>* end) {
        if (begin == null)
            return;
        for (delegate*<void>* entry = end - 1; entry >= begin; entry--)
            (*entry)();
    }

    /// <summary>
    /// Only flushes the console writers, whereas the CRT's _cexit also runs the registered atexit
    /// functions and flushes every open stream.
    /// </summary>
    internal static void _cexit() {
        Console.Out.Flush();
        Console.Error.Flush();
    }

    /// <summary>
    /// The module runs in one domain, which is the default one, and has no native initializers.
    /// </summary>
    internal static void InitializeDefaultDomain() {
        __native_startup_state = __enative_startup_state.__initialized;
        nativeInitialized = true;
        crtInitialized = true;
    }

    unsafe internal static void InitializeModuleCore(CrtImplementationDetails.LanguageSupport* languageSupport) {
        _initatexit_m();
        _initatexit_app_domain();
        moduleInitialized = true;
    }

    internal static void RegisterUnloadEvent(EventHandler handler) {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    unsafe internal static void CompleteModuleUnload() {
        RunExitCleanup(null);
    }

    internal static void ThrowLoadFailure(string message, Exception innerException) {
        throw new Exception(message, innerException);
    }

    internal static void ThrowUnloadFailure(Exception loadException, Exception unloadException) {
        throw new Exception("The C++ module failed to unload after it failed to load.", unloadException ?? loadException);
    }

    /// <summary>
    /// An x86 std::string: 16 bytes holding the characters, or a pointer to them once the capacity
    /// word at byte 20 is 16 or more.
    /// </summary>
    unsafe internal static sbyte* GetBufferText(std.StdMessageBuffer* buffer) {
        if (*(UInt32*)((byte*)buffer + 20) >= 16)
            return *(sbyte**)buffer;
        return (sbyte*)buffer;
    }

    /// <summary>
    /// lockKind is ignored and every kind shares one lock, whereas std::_Lockit keeps a separate
    /// lock for each kind.
    /// </summary>
    internal static void EnterFacetLock(int lockKind) {
        System.Threading.Monitor.Enter(s_facetLock);
    }

    internal static void LeaveFacetLock(int lockKind) {
        System.Threading.Monitor.Exit(s_facetLock);
    }

    /// <summary>
    /// A node holds no reference count of its facet here, so only the node itself is freed.
    /// </summary>
    unsafe internal static void ReleaseFacetNodeMembers(std._Fac_node* node) {
    }

    internal static void StoreLockObject(object value) {
        s_lockObject = value;
    }

    internal static object GetLockObject() {
        return s_lockObject;
    }

    internal static void DestroyLockObject() {
        s_lockObject = null;
    }
}

internal enum __enative_startup_state {
    __uninitialized = 0,
    __initializing = 1,
    __initialized = 2,
}

[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
[StructLayout(LayoutKind.Sequential, Size = 4)]
unsafe internal struct HandleSlot {
}

namespace CrtImplementationDetails {
    /// <summary>
    /// Starts with its HandleSlot.
    /// </summary>
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    unsafe internal struct LanguageSupport {
    }

    internal class Progress {
        internal enum State {
            NotStarted = 0,
            Started = 1,
            Finished = 2,
        }
    }

    internal class ThisModule {
    }
}

namespace std {
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct _Container_base_aux {
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct logic_error {
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct runtime_error {
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct StdMessageBuffer {
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct _Fac_node {
    }

    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct locale {
        [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
        unsafe internal struct facet {
        }
    }
}

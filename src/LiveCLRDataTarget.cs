using System;

/// <summary>
/// The module's data target for the CLR data access component: a 4-byte leading slot, then the
/// target process's handle slot at byte 4.
/// </summary>
[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
unsafe internal struct LiveCLRDataTarget {
}

/// <summary>
/// The Int32 value of a GCHandle to the target process.
/// </summary>
[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 4)]
unsafe internal struct ProcessHandleSlot {
}

partial class Module1 {
    /// <summary>
    /// The module's globals: the data target and the data access component's process interface.
    /// </summary>
    unsafe internal static LiveCLRDataTarget* liveDataTarget;
    internal static ClrInspector.ClrDataProcess clrDataProcess;

    unsafe internal static void DisposeDataTargetMembers(LiveCLRDataTarget* target) {
        FreeProcessHandle((ProcessHandleSlot*)((byte*)target + 4));
    }
}

// Stand-ins for the COM interface types through which the module hands its data target to the CLR
// data access component. They are only ever used through pointers.
[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
unsafe internal struct IUnknown {
}

[System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
unsafe internal struct ICLRDataTarget {
}

/*
 * Gives the native StdValueBase type an assignment operation that forwards to
 * Module1.AssignStdValue.
 */
namespace std {
    [System.Runtime.CompilerServices.NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(64)]
    unsafe internal struct StdValueBase {
    [System.Runtime.CompilerServices.SpecialName]
    public static void AssignFrom(StdValueBase* left, StdValueBase* right) {
        Module1.AssignStdValue(left, right);
    }}
}

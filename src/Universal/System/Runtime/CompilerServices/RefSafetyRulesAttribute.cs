/*
 * Declares a module-level attribute carrying one integer version; it is applied at most once, is
 * not inherited, and the constructor stores the value unchecked.
 */
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
    public readonly int Version;

    public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}

/*
 * Declares an attribute recording one nullability flag byte for a class, struct, interface,
 * delegate or method; it can't be repeated or inherited.
 */
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Struct |
        System.AttributeTargets.Interface |
        System.AttributeTargets.Delegate |
        System.AttributeTargets.Method,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class NullableContextAttribute : System.Attribute
    {
    public readonly byte Flag;

    /// <summary>
    /// Stores the byte unchanged; no range is checked.
    /// </summary>
    public NullableContextAttribute(byte value)
    {
        Flag = value; }
    }
}

/*
 * Declares an attribute holding nullability flags as a byte array, built from either a single byte
 * or a whole array.
 */
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Event |
        System.AttributeTargets.Field |
        System.AttributeTargets.GenericParameter |
        System.AttributeTargets.Parameter |
        System.AttributeTargets.Property |
        System.AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class NullableAttribute : System.Attribute
    {
    public readonly byte[] NullableFlags;

    /// <summary>
    /// Wraps the single byte in a one-element array, so NullableFlags is never null after this
    /// constructor.
    /// </summary>
    public NullableAttribute(byte value)
    {
        NullableFlags = new byte[] { value }; }
    /// <summary>
    /// Stores the given array reference as is, so a null argument leaves NullableFlags null.
    /// </summary>
    public NullableAttribute(byte[] value)
    {
        NullableFlags = value; }
    }
}

/*
 * Declares an internal, sealed marker attribute with no members, with warnings disabled for the
 * file.
 */
#pragma warning disable

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

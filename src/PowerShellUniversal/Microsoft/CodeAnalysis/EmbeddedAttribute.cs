using System;

namespace Microsoft.CodeAnalysis
{
#pragma warning disable CS0436 // Type conflicts with imported type
    internal sealed class EmbeddedAttribute : Attribute
#pragma warning restore CS0436 // Type conflicts with imported type
    {
    }
}

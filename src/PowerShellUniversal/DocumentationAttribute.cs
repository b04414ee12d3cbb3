/*
 * Marker attribute with no members; only its presence carries meaning.
 */
using System;

namespace PowerShellUniversal
{
    public class DocumentationAttribute : Attribute
    {
    }
}

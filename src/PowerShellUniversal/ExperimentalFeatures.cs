/*
 * Flag set of opt-in features; None (0) is the empty set and CSharpLang is bit value 1.
 */
using System;

namespace PowerShellUniversal
{
    [Flags]
    public enum ExperimentalFeatures
    {
        None = 0,
        CSharpLang = 1,
    }
}

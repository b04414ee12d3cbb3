/*
 * Keyboard modifier flags stored as a uint and combinable with bitwise OR.
 */
using System;

namespace PowerShellUniversal
{
    [Flags]
    public enum ModifierKeys : uint
    {
        None = 0,
        Alt = 0x1,
        Ctrl = 0x2,
        Shift = 0x4,
        /// <summary>
        /// For example, Ctrl | Shift is 0x6.
        /// </summary>
        Win = 0x8
    }
}

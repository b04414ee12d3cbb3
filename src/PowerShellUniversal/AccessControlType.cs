/*
 * Permission bit flags that can be combined with bitwise OR.
 */
using System;

namespace PowerShellUniversal
{
    [Flags]
    public enum AccessControlType
    {
        None = 0,
        View = 1,
        Edit = 2,
        Create = 4,
        Delete = 8,
        Execute = 16,
        PowerManagement = 32,
        Schedule = 64,
        Debug = 128,
        /// <summary>
        /// All is 255, the OR of View through Debug (1+2+...+128), so Anonymous at 256 is not part
        /// of All.
        /// </summary>
        All = 255,
        Anonymous = 256
    }
}

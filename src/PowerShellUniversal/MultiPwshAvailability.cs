/*
 * Immutable pair of an availability flag and an error message, set once through the constructor.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    public sealed class MultiPwshAvailability
    {
        public MultiPwshAvailability(bool isAvailable, string error)
        {
            IsAvailable = isAvailable;
            Error = error;
        }

        public bool IsAvailable { get; }
        public string Error { get; }
    }
}

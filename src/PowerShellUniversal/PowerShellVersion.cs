using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Two versions with the same Version string are treated as the same entry, ignoring case.
    /// </summary>
    [SerializerHint("New-PSUPowerShellVersion")]
    public class PowerShellVersion : IModel
    {
        public PowerShellVersion(string version)
        {
            this.Version = version;
        }

        public PowerShellVersion()
        {
            
        }

        public long Id { get; set; }
        [SerializerHint("Version")]
        public string Version { get; set; }
        [SerializerHint("Path")]
        public string Path { get; set; }
        public string[] Arguments { get; set; }

        public override string ToString()
        {
            return Version;
        }

        public override bool Equals(object obj)
        {
            var comp = obj as PowerShellVersion;
            // A null Version on either side compares without throwing.
            return comp != null && string.Equals(comp.Version, this.Version, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // This hash ignores case, as Equals does, so "A" and "a" hash alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Version);
        }
    }
}

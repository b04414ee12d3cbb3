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
            // Throws if the other instance has a null Version.
            return comp != null && comp.Version.Equals(this.Version, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // This is a case-sensitive hash, while Equals ignores case. "7.2" and "7.2" hash
            // alike, but "A" and "a" can differ.
            return this.Version.GetHashCode();
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// A PowerShell script run in a middleware pipeline of the given Type, in ascending Order.
    /// Timeout is in seconds.
    /// </summary>
    [DataContract, SerializerHint("New-PSUMiddleware")]
    [ModelDescription("A PowerShell middleware script that runs in a request or feature pipeline.")]
    public class PowerShellMiddleware : IConfigurationNameModel
    {
        /// <summary>
        /// The timeout used when none is set, matching the New-PSUMiddleware default.
        /// </summary>
        public const int DefaultTimeout = 30;

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("ScriptBlock", typeof(System.Management.Automation.ScriptBlock))]
        public string ScriptBlock { get; set; }

        [DataMember(Order = 4), SerializerHint("Order", 0)]
        public int Order { get; set; }

        [DataMember(Order = 5), SerializerHint("Type")]
        public MiddlewareType Type { get; set; }

        [DataMember(Order = 6), SerializerHint("Timeout", DefaultTimeout)]
        public int Timeout { get; set; } = DefaultTimeout;

        [DataMember(Order = 7)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 8)]
        public string Module { get; set; }

        [DataMember(Order = 9)]
        public string Command { get; set; }

        [DataMember(Order = 10)]
        public string SourceModule { get; set; }

        [DataMember(Order = 11)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// The timeout as a span; rows stored before timeouts existed hold 0 and get the default.
        /// </summary>
        public TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(Timeout > 0 ? Timeout : DefaultTimeout);
        }

        /// <summary>
        /// A copy for editing; changing the copy leaves this instance as it is.
        /// </summary>
        public PowerShellMiddleware Clone()
        {
            return (PowerShellMiddleware)MemberwiseClone();
        }

        /// <summary>
        /// Middleware is equal by Name, ignoring case; a null Name equals no middleware.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PowerShellMiddleware middleware && middleware.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}

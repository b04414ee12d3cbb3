/*
 * Defines three data-contract message types named for a PtyHost: a start message with launch
 * settings and a terminal size, a request carrying bytes plus a size, and a response carrying
 * bytes, a process id and Closed and Ready flags. Each member has an explicit DataMember Order,
 * which fixes its place in the serialized form, so renumbering changes the layout that both ends
 * must share.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public sealed class PtyHostStart
    {
        [DataMember(Order = 1)]
        public string Authorization { get; set; } = "";

        [DataMember(Order = 2)]
        public string Executable { get; set; } = "";

        [DataMember(Order = 3)]
        public string WorkingDirectory { get; set; } = "";

        [DataMember(Order = 4)]
        public string BootstrapScript { get; set; } = "";

        /// <summary>
        /// Set to a fresh EnvironmentConfig, so a new start message never has a null configuration.
        /// </summary>
        [DataMember(Order = 5)]
        public EnvironmentConfig Configuration { get; set; } = new EnvironmentConfig();

        [DataMember(Order = 6)]
        public string SecurityContext { get; set; } = "";

        /// <summary>
        /// A start message asks for 80 columns by 24 rows unless the sender sets another size.
        /// </summary>
        [DataMember(Order = 7)]
        public int Columns { get; set; } = 80;

        [DataMember(Order = 8)]
        public int Rows { get; set; } = 24;

        /// <summary>
        /// Defaults to an empty array, so callers can read it without a null check.
        /// </summary>
        [DataMember(Order = 9)]
        public string[] ArgumentPrefix { get; set; } = Array.Empty<string>();
    }

    [DataContract]
    public sealed class PtyHostRequest
    {
        [DataMember(Order = 1)]
        public string Authorization { get; set; } = "";

        [DataMember(Order = 2)]
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Unlike in PtyHostStart, Columns and Rows here are 0 unless the sender sets them.
        /// </summary>
        [DataMember(Order = 3)]
        public int Columns { get; set; }

        [DataMember(Order = 4)]
        public int Rows { get; set; }
    }

    [DataContract]
    public sealed class PtyHostResponse
    {
        [DataMember(Order = 1)]
        public byte[] Data { get; set; } = Array.Empty<byte>();

        [DataMember(Order = 2)]
        public int ProcessId { get; set; }

        [DataMember(Order = 3)]
        public bool Closed { get; set; }

        [DataMember(Order = 4)]
        public bool Ready { get; set; }
    }
}

/*
 * Plain data types for terminal sessions: a start request, a session description, one output chunk
 * with a sequence number and timestamp, and a page of chunks with truncated, closed and failure
 * status. They carry no serialization attributes or logic of their own. Reference-typed members
 * mostly default to empty values, with the exceptions noted below.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public sealed class PtyTerminalStart
    {
        /// <summary>
        /// SecurityContext and Definition have no initializer and stay null until set.
        /// </summary>
        public SecurityContext SecurityContext { get; set; }

        public Identity Identity { get; set; } = new Identity();

        public Terminal Definition { get; set; }

        public bool Administrator { get; set; }

        public int Columns { get; set; } = 80;

        public int Rows { get; set; } = 24;

        /// <summary>
        /// Nullable, so a session may have no job id.
        /// </summary>
        public long? JobId { get; set; }

        public bool Reset { get; set; }
    }

    public sealed class PtyTerminalInfo
    {
        public string Id { get; set; } = "";

        public long? InstanceId { get; set; }

        public long OwnerId { get; set; }

        public string Owner { get; set; } = "";

        public long? JobId { get; set; }

        public bool Administrator { get; set; }

        public bool Closed { get; set; }

        /// <summary>
        /// Failure stays null unless set, unlike the empty-string Id, Owner and Environment.
        /// </summary>
        public string Failure { get; set; }

        public int ProcessId { get; set; }

        public int Columns { get; set; }

        public int Rows { get; set; }

        public DateTime CreatedAt { get; set; }

        public string Environment { get; set; } = "";

        public bool HostRedrawsViewport { get; set; }
    }

    public sealed class PtyTerminalOutput
    {
        /// <summary>
        /// Sequence is unsigned 64-bit, so it cannot be negative.
        /// </summary>
        public ulong Sequence { get; set; }

        public DateTime Timestamp { get; set; }

        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public sealed class PtyTerminalOutputPage
    {
        /// <summary>
        /// Defaults to an empty array, so a new page never has a null Output.
        /// </summary>
        public IReadOnlyList<PtyTerminalOutput> Output { get; set; } = Array.Empty<PtyTerminalOutput>();

        /// <summary>
        /// Truncated, Closed and Failure describe the whole page, apart from the chunks in Output.
        /// </summary>
        public bool Truncated { get; set; }

        public bool Closed { get; set; }

        public string Failure { get; set; }
    }
}

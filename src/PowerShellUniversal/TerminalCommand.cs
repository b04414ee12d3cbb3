/*
 * These are request and response contracts for running or completing a terminal command. A request
 * carries command text, a security context name, an optional cursor position and a history flag. A
 * response returns output text, a flat list of completion items, and a TerminalCompletion giving
 * the span to replace and its candidates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class TerminalCommandRequest
    {
        [DataMember(Order = 1)]
        public string Command { get; set; }

        [DataMember(Order = 2)]
        public string SecurityContext { get; set; }

        [DataMember(Order = 3)]
        public int? CursorPosition { get; set; }

        /// <summary>
        /// The initializer and the DefaultValue attribute both give true, so change them together.
        /// </summary>
        [DataMember(Order = 4)]
        [DefaultValue(true)]
        public bool RecordHistory { get; set; } = true;
    }

    [DataContract]
    public class TerminalCommandResponse
    {
        [DataMember(Order = 1)]
        public string Response { get; set; }

        [DataMember(Order = 2)]
        public List<string> CompletionItems { get; set; }

        [DataMember(Order = 3)]
        public TerminalCompletion Completion { get; set; }
    }

    [DataContract]
    public class TerminalCompletion
    {
        [DataMember(Order = 1)]
        public int ReplacementIndex { get; set; }

        [DataMember(Order = 2)]
        public int ReplacementLength { get; set; }

        [DataMember(Order = 3)]
        public List<string> Candidates { get; set; } = new List<string>();
    }
}

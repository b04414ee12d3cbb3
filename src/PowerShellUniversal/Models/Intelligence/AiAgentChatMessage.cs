/*
 * Stores one message in a chat with its role, content, creation time, sequence number and token
 * counts. It links to the chat through AiAgentChatId and the Chat navigation property.
 */
using System;
using System.Runtime.Serialization;
using PowerShellUniversal.Components;
using PowerShellUniversal.Components.Services;

namespace PowerShellUniversal.Models.Intelligence;

[DataContract]
public class AiAgentChatMessage : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public long AiAgentChatId { get; set; }
    [DataMember(Order = 3)]
    public AiAgentChat? Chat { get; set; }
    [DataMember(Order = 4)]
    public AiAgentChatMessageRole Role { get; set; }
    [DataMember(Order = 5)]
    public string Content { get; set; } = string.Empty;
    [DataMember(Order = 6)]
    public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Callers set Sequence; nothing here assigns or checks it.
    /// </summary>
    [DataMember(Order = 7)]
    public int Sequence { get; set; }
    [DataMember(Order = 8)]
    public long PromptTokenCount { get; set; }
    [DataMember(Order = 9)]
    public long CompletionTokenCount { get; set; }
    [DataMember(Order = 10)]
    public long TotalTokenCount { get; set; }
}

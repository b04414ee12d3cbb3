/*
 * Records one tool call made during a chat: its tool call id, tool name, JSON arguments, result or
 * error, timing, outcome and sequence, plus the ids of the user and agent messages it relates to.
 */
using System;
using System.Runtime.Serialization;
using PowerShellUniversal.Components;
using PowerShellUniversal.Components.Services;

namespace PowerShellUniversal.Models.Intelligence;

[DataContract]
public class AiAgentChatAction : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public long AiAgentChatId { get; set; }
    /// <summary>
    /// Chat is the navigation object for AiAgentChatId, and both identify the owning conversation.
    /// </summary>
    [DataMember(Order = 3)]
    public AiAgentChat? Chat { get; set; }
    [DataMember(Order = 4)]
    public long? UserMessageId { get; set; }
    [DataMember(Order = 5)]
    public long? AgentMessageId { get; set; }
    [DataMember(Order = 6)]
    public string ToolCallId { get; set; } = string.Empty;
    [DataMember(Order = 7)]
    public string ToolName { get; set; } = string.Empty;
    [DataMember(Order = 8)]
    public string? ArgumentsJson { get; set; }
    [DataMember(Order = 9)]
    public string? ResultJson { get; set; }
    [DataMember(Order = 10)]
    public string? ErrorMessage { get; set; }
    [DataMember(Order = 11)]
    public DateTime StartedTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// CompletedTime and Succeeded are nullable, so null marks a call with no recorded finish or
    /// result.
    /// </summary>
    [DataMember(Order = 12)]
    public DateTime? CompletedTime { get; set; }
    [DataMember(Order = 13)]
    public bool? Succeeded { get; set; }
    [DataMember(Order = 14)]
    public int Sequence { get; set; }
}

/*
 * Stores one conversation with an AI agent. It records the agent by id and name, the user, the
 * resource type and identifier it concerns, optional context, activity times, token totals, and
 * its lists of messages and tool actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using PowerShellUniversal.Components;
using PowerShellUniversal.Components.Services;

namespace PowerShellUniversal.Models.Intelligence;

[DataContract]
public class AiAgentChat : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public string ConversationId { get; set; } = string.Empty;
    [DataMember(Order = 3)]
    public long AiAgentId { get; set; }
    [DataMember(Order = 4)]
    public string AgentName { get; set; } = string.Empty;
    [DataMember(Order = 5)]
    public string UserName { get; set; }
    [DataMember(Order = 6)]
    public string ResourceType { get; set; } = string.Empty;
    [DataMember(Order = 7)]
    public string ResourceIdentifier { get; set; } = string.Empty;
    [DataMember(Order = 8)]
    public string Context { get; set; }
    /// <summary>
    /// All three times take DateTime.UtcNow when the object is constructed and keep that value
    /// until assigned otherwise.
    /// </summary>
    [DataMember(Order = 9)]
    public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
    [DataMember(Order = 10)]
    public DateTime LastActivityTime { get; set; } = DateTime.UtcNow;
    [DataMember(Order = 11)]
    public DateTime LastMessageTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Token counts are stored as given. Nothing here adds PromptTokenCount and
    /// CompletionTokenCount into TotalTokenCount.
    /// </summary>
    [DataMember(Order = 12)]
    public long PromptTokenCount { get; set; }
    [DataMember(Order = 13)]
    public long CompletionTokenCount { get; set; }
    [DataMember(Order = 14)]
    public long TotalTokenCount { get; set; }
    /// <summary>
    /// Both child collections start as empty lists rather than null.
    /// </summary>
    [DataMember(Order = 15)]
    public List<AiAgentChatMessage> Messages { get; set; } = new List<AiAgentChatMessage>();
    [DataMember(Order = 16)]
    public List<AiAgentChatAction> Actions { get; set; } = new List<AiAgentChatAction>();
}

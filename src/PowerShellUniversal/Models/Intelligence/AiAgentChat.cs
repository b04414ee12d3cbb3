using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Intelligence
{
    /// <summary>
    /// Persisted state for an AI agent conversation. Each chat belongs to a specific agent and
    /// stores the conversation ID returned by the AI provider.
    /// </summary>
    [DataContract]
    public class AiAgentChat : IModel
    {
        /// <summary>
        /// The id of the persisted agent chat.
        /// </summary>
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// The conversation id returned by the AI provider.
        /// </summary>
        [DataMember(Order = 2)]
        public string ConversationId { get; set; } = string.Empty;

        /// <summary>
        /// The id of the agent that owns this chat.
        /// </summary>
        [DataMember(Order = 3)]
        public long AiAgentId { get; set; }

        /// <summary>
        /// The name of the agent that owns this chat.
        /// </summary>
        [DataMember(Order = 4)]
        public string AgentName { get; set; } = string.Empty;

        /// <summary>
        /// The user that owns the conversation.
        /// </summary>
        [DataMember(Order = 5)]
        public string UserName { get; set; }

        /// <summary>
        /// The resource type the chat was opened from (e.g. Dashboards, Scripts).
        /// </summary>
        [DataMember(Order = 6)]
        public string ResourceType { get; set; } = string.Empty;

        /// <summary>
        /// The resource identifier (name or id) the chat was opened from.
        /// </summary>
        [DataMember(Order = 7)]
        public string ResourceIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Optional context supplied when the chat was created.
        /// </summary>
        [DataMember(Order = 8)]
        public string Context { get; set; }

        /// <summary>
        /// When the chat was created (UTC).
        /// </summary>
        [DataMember(Order = 9)]
        public DateTime CreatedTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When the chat last saw activity (UTC).
        /// </summary>
        [DataMember(Order = 10)]
        public DateTime LastActivityTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When a message was last persisted for this chat (UTC).
        /// </summary>
        [DataMember(Order = 11)]
        public DateTime LastMessageTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The native prompt token usage recorded for this chat.
        /// </summary>
        [DataMember(Order = 12)]
        public long PromptTokenCount { get; set; }

        /// <summary>
        /// The native completion token usage recorded for this chat.
        /// </summary>
        [DataMember(Order = 13)]
        public long CompletionTokenCount { get; set; }

        /// <summary>
        /// The native total token usage recorded for this chat.
        /// </summary>
        [DataMember(Order = 14)]
        public long TotalTokenCount { get; set; }

        /// <summary>
        /// The messages exchanged in this chat.
        /// </summary>
        [DataMember(Order = 15)]
        public List<AiAgentChatMessage> Messages { get; set; } = new List<AiAgentChatMessage>();

        /// <summary>
        /// The tool calls executed in this chat.
        /// </summary>
        [DataMember(Order = 16)]
        public List<AiAgentChatAction> Actions { get; set; } = new List<AiAgentChatAction>();
    }

    /// <summary>
    /// A single message exchanged within an agent chat.
    /// </summary>
    [DataContract]
    public class AiAgentChatMessage : IModel
    {
        /// <summary>
        /// This is the id that AiAgentChatAction.UserMessageId and AgentMessageId point to, tying
        /// each tool call to the messages around it.
        /// </summary>
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// This is the id of the owning AiAgentChat. When Chat is also set, both should refer to
        /// the same chat.
        /// </summary>
        [DataMember(Order = 2)]
        public long AiAgentChatId { get; set; }

        /// <summary>
        /// This is a back-reference to the owning chat, and it may be null. The chat's Messages
        /// list is also a DataMember, so a chat whose messages point back to it forms a cycle. A
        /// serializer walking both members has to handle that cycle.
        /// </summary>
        [DataMember(Order = 3)]
        public AiAgentChat Chat { get; set; }

        [DataMember(Order = 4)]
        public AiAgentChatMessageRole Role { get; set; }

        /// <summary>
        /// Content defaults to empty, not null, for a message built in code.
        /// </summary>
        [DataMember(Order = 5)]
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// The time is taken when the object is constructed, so a message built ahead of saving
        /// records that moment, not the save time. A serializer that creates objects without
        /// running constructors leaves it at its zero value when the member is absent.
        /// </summary>
        [DataMember(Order = 6)]
        public DateTime CreatedTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Sequence is the position of the message within its chat. Nothing here checks that values
        /// are unique or free of gaps. The token counts below are stored as reported, and
        /// TotalTokenCount is not computed from the other two. So 120 prompt and 30 completion
        /// tokens need not show a total of 150.
        /// </summary>
        [DataMember(Order = 7)]
        public int Sequence { get; set; }

        /// <summary>
        /// The native prompt token usage recorded for this message.
        /// </summary>
        [DataMember(Order = 8)]
        public long PromptTokenCount { get; set; }

        /// <summary>
        /// The native completion token usage recorded for this message.
        /// </summary>
        [DataMember(Order = 9)]
        public long CompletionTokenCount { get; set; }

        /// <summary>
        /// The native total token usage recorded for this message.
        /// </summary>
        [DataMember(Order = 10)]
        public long TotalTokenCount { get; set; }
    }

    /// <summary>
    /// A single MCP tool call lifecycle within an agent chat.
    /// </summary>
    [DataContract]
    public class AiAgentChatAction : IModel
    {
        /// <summary>
        /// The id of the persisted action.
        /// </summary>
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// The id of the chat this action belongs to.
        /// </summary>
        [DataMember(Order = 2)]
        public long AiAgentChatId { get; set; }

        /// <summary>
        /// The chat this action belongs to.
        /// </summary>
        [DataMember(Order = 3)]
        public AiAgentChat Chat { get; set; }

        /// <summary>
        /// The id of the user message that initiated this action.
        /// </summary>
        [DataMember(Order = 4)]
        public long? UserMessageId { get; set; }

        /// <summary>
        /// The id of the agent message that incorporated the result of this action, when known.
        /// </summary>
        [DataMember(Order = 5)]
        public long? AgentMessageId { get; set; }

        /// <summary>
        /// The provider-generated tool call identifier.
        /// </summary>
        [DataMember(Order = 6)]
        public string ToolCallId { get; set; } = string.Empty;

        /// <summary>
        /// The name of the tool that was invoked.
        /// </summary>
        [DataMember(Order = 7)]
        public string ToolName { get; set; } = string.Empty;

        /// <summary>
        /// The JSON tool call arguments.
        /// </summary>
        [DataMember(Order = 8)]
        public string ArgumentsJson { get; set; }

        /// <summary>
        /// The JSON tool result payload.
        /// </summary>
        [DataMember(Order = 9)]
        public string ResultJson { get; set; }

        /// <summary>
        /// Error detail reported by the tool invocation, when applicable.
        /// </summary>
        [DataMember(Order = 10)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// When the tool call was started (UTC).
        /// </summary>
        [DataMember(Order = 11)]
        public DateTime StartedTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When the tool call completed or failed (UTC). Null when still running.
        /// </summary>
        [DataMember(Order = 12)]
        public DateTime? CompletedTime { get; set; }

        /// <summary>
        /// Whether the tool call completed successfully. Null when still running.
        /// </summary>
        [DataMember(Order = 13)]
        public bool? Succeeded { get; set; }

        /// <summary>
        /// The ordering of this action within the chat.
        /// </summary>
        [DataMember(Order = 14)]
        public int Sequence { get; set; }
    }
}

/*
 * Sender of a chat message, implicitly User = 0 or Agent = 1.
 */
namespace PowerShellUniversal.Models.Intelligence;

public enum AiAgentChatMessageRole
{
    User,
    Agent
}

/*
 * AI provider choices, numbered implicitly from OpenAI = 0 to LocalModel = 4.
 */
namespace PowerShellUniversal.Models.Intelligence;

public enum AiProvider
{
    OpenAI, 
    Anthropic,
    Custom,
    GitHubCopilot,
    LocalModel
}

/*
 * Holds immutable, optional settings for requesting command help.
 */
namespace PowerShellUniversal.Intelligence.Mcp;

 /// <summary>
 /// Omitted arguments default to null strings and false flags.
 /// </summary>
 internal sealed record CommandHelpOptions(string? Parameter = null, string? Example = null, bool Full = false, bool Examples = false);

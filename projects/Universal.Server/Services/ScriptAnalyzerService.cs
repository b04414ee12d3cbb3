using System.Management.Automation.Language;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace PowerShellUniversal;

/// <summary>
/// The code editor's analysis: the PowerShell parser's errors as error markers. Formatting keeps
/// the text as written (no formatter ships with the server), so format-on-save is off.
/// </summary>
[Service(typeof(IScriptAnalyzerService), ServiceLifetime.Singleton)]
public sealed class ScriptAnalyzerService : IScriptAnalyzerService
{
    public bool IsFormatOnSaveEnabled() => false;

    public string Format(string text) => text;

    public Task<IEnumerable<EditorMarker>> GetEditorMarkersAsync(string code)
    {
        Parser.ParseInput(code ?? string.Empty, out _, out var errors);
        return Task.FromResult<IEnumerable<EditorMarker>>(errors.Select(error => new EditorMarker
        {
            Severity = EditorMarkerSeverity.Error,
            StartLine = error.Extent.StartLineNumber,
            StartColumn = error.Extent.StartColumnNumber,
            EndLine = error.Extent.EndLineNumber,
            EndColumn = error.Extent.EndColumnNumber,
            Message = error.Message
        }).ToList());
    }
}

/*
 * Editor analysis contract: a format-on-save flag, text formatting, and asynchronous diagnostic
 * markers for code.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IScriptAnalyzerService
    {
        bool IsFormatOnSaveEnabled();
        string Format(string text);
        Task<IEnumerable<EditorMarker>> GetEditorMarkersAsync(string code);
    }
}

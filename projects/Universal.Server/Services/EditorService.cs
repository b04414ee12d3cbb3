using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace PowerShellUniversal;

/// <summary>
/// The code editor's PowerShell assistance: completions from the PowerShell engine's own
/// completion (TabExpansion2's CommandCompletion), help of the command under the cursor, the
/// open editors by model URI and modules imported into the completion runspace.
/// </summary>
[Service(typeof(IEditorService), ServiceLifetime.Singleton)]
public sealed class EditorService : IEditorService
{
    private readonly ConcurrentDictionary<string, IEditorReference> _editors = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly PowerShell _powerShell = PowerShell.Create();

    public IEnumerable<CompletionItem> GetCompletionItems(CompletionRequest request) => GetAvaloniaCompletionItems(request);

    public IEnumerable<CompletionItem> GetAvaloniaCompletionItems(CompletionRequest request)
    {
        var content = request.Content ?? string.Empty;
        var cursor = Math.Clamp(request.CursorPosition, 0, content.Length);
        CommandCompletion completion;
        _lock.Wait();
        try { completion = CommandCompletion.CompleteInput(content, cursor, null, _powerShell); }
        finally { _lock.Release(); }

        // The editor replaces from the completion's start: the offset is counted back from the cursor.
        return completion.CompletionMatches.Select(match => new CompletionItem
        {
            Type = match.ResultType,
            Label = match.ListItemText,
            Text = match.CompletionText,
            ReplacementText = match.CompletionText,
            FilterText = match.ListItemText,
            Help = match.ToolTip,
            ReplacementIndex = completion.ReplacementIndex,
            ReplacementLength = completion.ReplacementLength,
            ColumnOffset = cursor - completion.ReplacementIndex
        }).ToList();
    }

    /// <summary>The help (Get-Help) of the command at the offset, or an empty text.</summary>
    public async Task<string> GetHelpAsync(string content, int offset)
    {
        var ast = Parser.ParseInput(content ?? string.Empty, out _, out _);
        var command = ast.FindAll(node => node is CommandAst, true).Cast<CommandAst>()
            .LastOrDefault(node => node.Extent.StartOffset <= offset && offset <= node.Extent.EndOffset)?.GetCommandName();
        if (string.IsNullOrEmpty(command))
        {
            return string.Empty;
        }

        await _lock.WaitAsync();
        try
        {
            _powerShell.Commands.Clear();
            _powerShell.AddCommand("Get-Help").AddParameter("Name", command).AddCommand("Out-String");
            var text = string.Concat(_powerShell.Invoke<string>());
            _powerShell.Streams.ClearStreams();
            return text.Trim();
        }
        catch (RuntimeException)
        {
            return string.Empty;
        }
        finally
        {
            _powerShell.Commands.Clear();
            _lock.Release();
        }
    }

    public IEditorReference GetEditor(string modelUri) => _editors.TryGetValue(modelUri, out var editor) ? editor : null;

    public void SetEditor(string modelUri, IEditorReference editorState) => _editors[modelUri] = editorState;

    public async Task ImportModuleByPath(string path)
    {
        await _lock.WaitAsync();
        try
        {
            _powerShell.Commands.Clear();
            _powerShell.AddCommand("Import-Module").AddParameter("Name", path).Invoke();
            _powerShell.Streams.ClearStreams();
        }
        finally
        {
            _powerShell.Commands.Clear();
            _lock.Release();
        }
    }

    /// <summary>Characters after which the editor asks for completions: members, parameters, variables, paths.</summary>
    public List<string> GetTriggerCharacters() => ["-", ".", "$", ":", "\\", "/"];

    public void Dispose() => _powerShell.Dispose();
}

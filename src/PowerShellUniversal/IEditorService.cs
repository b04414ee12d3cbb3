using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides access to PowerShell cmdlets to the editor
    /// </summary>
    public interface IEditorService : IDisposable
    {
        /// <summary>
        /// Gets a list of completion items given the specified content and offset
        /// </summary>
        /// <param name="request">The content of the file and the offset to get completions from</param>
        IEnumerable<CompletionItem> GetCompletionItems(CompletionRequest request);

        /// <summary>
        /// Gets a list of completion items given the specified content and offset
        /// </summary>
        IEnumerable<CompletionItem> GetAvaloniaCompletionItems(CompletionRequest request);

        /// <summary>
        /// Gets help documentation from the editor for the specified content and offset
        /// </summary>
        /// <param name="content">The content of the file</param>
        /// <param name="offset">The offset to get help for</param>
        Task<string> GetHelpAsync(string content, int offset);
        
        /// <summary>
        /// Gets an object containing helpers to get the position of the editor. This is only available in the editor itself.
        /// </summary>
        IEditorReference GetEditor(string modelUri);

        /// <summary>
        /// Attaches an object to the specified file that can be used to get editor help
        /// </summary>
        void SetEditor(string modelUri, IEditorReference editorState);

        /// <summary>
        /// Imports the specified module into the editor state. The module must exist on the server.
        /// </summary>
        /// <param name="path">The path to a module to import</param>
        Task ImportModuleByPath(string path);

        /// <summary>
        /// Gets a list of characters that should be used to trigger the help overlay
        /// </summary>
        List<string> GetTriggerCharacters();
    }
}

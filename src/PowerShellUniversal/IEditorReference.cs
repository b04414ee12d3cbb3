using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides access to the state of an open editor
    /// </summary>
    public interface IEditorReference
    {
        /// <summary>
        /// Gets the content of the editor
        /// </summary>
        Task<string> GetContentAsync();

        /// <summary>
        /// Gets the position of the cursor in the editor
        /// </summary>
        Task<int> GetCursorPositionAsync();

        /// <summary>
        /// Gets the number of lines in the editor
        /// </summary>
        Task<int> GetLineCountAsync();

        /// <summary>
        /// Gets the maximum column in the editor
        /// </summary>
        Task<int> GetMaxColumnAsync();
    }
}

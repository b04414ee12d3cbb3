/*
 * Marks a model as carrying a settable list of string tags.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface ITaggable
    {
        IList<string> Tags { get; set; }
    }
}

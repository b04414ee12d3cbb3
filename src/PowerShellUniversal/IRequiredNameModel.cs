/*
 * Model contract that adds a settable Name to the base model interface.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IRequiredNameModel : IModel
    {
        string Name { get; set; }
    }
}

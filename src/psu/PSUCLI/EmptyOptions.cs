using System.CommandLine;

namespace PSUCLI;

/// <summary>
/// Used on command lines where no options are required
/// </summary>
public class EmptyOptions : ICommandOptions
{
    
}

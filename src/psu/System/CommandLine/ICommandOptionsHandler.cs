using System.CommandLine;
using System.Threading;
using System.Threading.Tasks;

namespace System.CommandLine;

/// <summary>
/// Implement this interface to provide a handler that gets options of type <typeparamref name="TOptions"/>.
/// </summary>
public interface ICommandOptionsHandler<in TOptions>
{
    /// <summary>
    /// Asynchronously provides a result for an invoked <see cref="Command"/>.
    /// It can be Human readble output, Machine readable or simply exit codes.
    /// </summary>
    /// <param name="options">The options populated by the command handler.</param>
    /// <param name="cancellationToken">Allows to cancel the command execution.</param>
    /// <returns>The exit code.</returns>
    Task<int> HandleAsync(TOptions options, CancellationToken cancellationToken);
}

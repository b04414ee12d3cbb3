/*
 * Declares an asynchronous, cancellable handler contract for command options that returns an
 * integer.
 */
using System.Threading;
using System.Threading.Tasks;

namespace System.CommandLine
{
    public interface ICommandOptionsHandler<in TOptions>
    {
        Task<int> HandleAsync(TOptions options, CancellationToken cancellationToken);
    }
}

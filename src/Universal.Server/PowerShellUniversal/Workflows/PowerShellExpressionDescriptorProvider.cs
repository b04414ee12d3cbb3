/*
 * Registers one expression syntax, "PowerShell", with Elsa, marked as serializable and browsable.
 * Evaluation is passed to PowerShellExpressionHandler.
 */
using Elsa.Expressions.Contracts;
using Elsa.Expressions.Models;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Workflows;

public class PowerShellExpressionDescriptorProvider : IExpressionDescriptorProvider
{
    public const string SyntaxName = "PowerShell";

    public IEnumerable<ExpressionDescriptor> GetDescriptors()
    {
        // The handler is resolved from the service provider each time, so it must be registered
        // there or GetRequiredService throws.
        yield return new()
        {
            Type = SyntaxName,
            DisplayName = SyntaxName,
            IsSerializable = true,
            IsBrowsable = true,
            HandlerFactory = sp => sp.GetRequiredService<PowerShellExpressionHandler>()
        };
    }
}

using Elsa.Expressions.Contracts;
using Elsa.Extensions;
using Elsa.Workflows;
using Elsa.Workflows.Runtime;
using PowerShellUniversal.Automation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PowerShellUniversal.Workflows.Activities;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// What ConfigureElsa adds on top of the engine: the activities of the workflow palette (scripts,
/// AI prompts, the PSU Parallel), the PowerShell expression language, the run visualizer and the workflows.ps1 configuration file.
/// </summary>
public static class PowerShellWorkflowServiceExtensions
{
    public static IServiceCollection AddPowerShellWorkflows(this IServiceCollection services)
    {
        services.AddActivity<AiPromptActivity>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IActivityProvider, ScriptActivityProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IActivityProvider, ParallelActivityProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IExpressionDescriptorProvider, PowerShellExpressionDescriptorProvider>());
        services.TryAddTransient<PowerShellExpressionHandler>();
        services.TryAddScoped<IWorkflowVisualizerService, WorkflowVisualizerService>();
        services.AddTransient<IConfigurationScript, WorkflowsConfigurationScript>();
        return services;
    }
}

/// <summary>
/// The workflow engine as the admin console's editor uses it. ConfigureElsa registers it with the
/// engine; nothing asks more of it yet.
/// </summary>
public interface IWorkflowHostForEditor
{
}

public class WorkflowHostForEditor : IWorkflowHostForEditor
{
}

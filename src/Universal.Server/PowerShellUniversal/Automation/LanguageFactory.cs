/*
 * Picks the language feature for an execution environment from the features of all loaded plugins,
 * and resolves the plugin service from a new scope on every call.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Automation;

public class LanguageFactory : ILanguageFactory
{
    IServiceProvider serviceProvider;

    public LanguageFactory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }
    
    public ILanguageFeature GetLanguageFeature(ExecutionEnvironment environment)
    {
        using var scope = this.serviceProvider.CreateScope();
        var langauges = scope.ServiceProvider.GetRequiredService<IPluginService>().Plugins.SelectMany(m => m.Features).OfType<ILanguageFeature>().ToList();

        // With no language set, PowerShell is used; names are compared case-insensitively, and
        // null is returned when no plugin supplies a match.
        if (environment.Language == null)
            return langauges.FirstOrDefault(m => m.Language.EqualsIgnoreCase("PowerShell"));

        return langauges.FirstOrDefault(m => m.Language.EqualsIgnoreCase(environment.Language));

    }
}

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace UniversalAutomation;

/// <summary>
/// Refuses the action (403) while the server runs in the given mode (the Mode setting, e.g. Demo).
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
public class DisallowedModeAttribute : ActionFilterAttribute
{
    private readonly string _mode;

    public DisallowedModeAttribute(string mode)
    {
        _mode = mode;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (context.HttpContext.RequestServices.GetRequiredService<IConfigurationService>().GetSetting(ConfigurationSetting.Mode) == _mode)
            context.Result = new StatusCodeResult(403);
    }
}

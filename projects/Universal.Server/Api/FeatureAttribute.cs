using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace UniversalAutomation;

/// <summary>
/// Refuses the action (403) while the given feature is disabled in the settings, as the
/// permission handler denies that feature's resources.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class FeatureAttribute : ActionFilterAttribute
{
    private readonly Features _feature;

    public FeatureAttribute(Features feature)
    {
        _feature = feature;
    }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (context.HttpContext.RequestServices.GetRequiredService<IFeaturesService>().IsFeatureDisabled(_feature))
            context.Result = new StatusCodeResult(403);
    }
}

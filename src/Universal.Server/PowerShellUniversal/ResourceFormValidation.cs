/*
 * Builds the one-rule array that makes a name field required, with its error message looked up
 * through the given localizer.
 */
using AntDesign;
using Microsoft.Extensions.Localization;
using Universal.Server.Translations;

namespace PowerShellUniversal;

internal static class ResourceFormValidation
{
    internal static FormValidationRule[] RequiredName(IStringLocalizer<Resources> localizer)
    {
        return new[]
        {
            new FormValidationRule
            {
                Required = true,
                Message = localizer[nameof(Resources.NameRequired)]
            }
        };
    }
}

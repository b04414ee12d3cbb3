namespace Universal.Server.Utilities;

using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

/// <summary>
/// Converts <see cref="ValidationException"/> raised while applying admin configuration resources
/// to a 400 response carrying the exception message.
/// </summary>
internal sealed class ConfigurationValidationFilter : IExceptionFilter {
    /// <summary>
    /// Other exceptions are left unhandled so they keep their normal error handling.
    /// </summary>
    public void OnException(ExceptionContext context) {
        if (context.Exception is not ValidationException validationException) {
            return;
        }

        // The exception message becomes the response body, so clients see the validation text.
        context.Result = new BadRequestObjectResult(validationException.Message);
        context.ExceptionHandled = true;
    }
}

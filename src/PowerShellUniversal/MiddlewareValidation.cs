/*
 * Checks a middleware definition and returns the first error message it finds, or null when the
 * definition is acceptable. Simple field checks run first, then name uniqueness against the
 * existing entries, then the script is parsed and its parameters checked. Task middleware is
 * exempt from declaring $Next and $Context.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerShellUniversal
{
    public static class MiddlewareValidation
    {
        public static string GetScriptError(MiddlewareType type, string script)
        {
            var parameters = MiddlewareScriptParameters.Inspect(script);
            if (parameters.ParseError != null)
            {
                return $"The middleware script contains a parse error: {parameters.ParseError}";
            }

            // Next is checked before Context, so a script missing both reports only $Next.
            if (type != MiddlewareType.Task && !parameters.HasNext)
            {
                return $"{type} middleware must declare a $Next parameter.";
            }

            if (type != MiddlewareType.Task && !parameters.HasContext)
            {
                return $"{type} middleware must declare a $Context parameter.";
            }

            return null;
        }

        public static string GetError(
            PowerShellMiddleware middleware,
            IEnumerable<PowerShellMiddleware> existing)
        {
            if (middleware == null)
            {
                // Null arguments throw, while invalid field values return a message.
                throw new ArgumentNullException(nameof(middleware));
            }
            if (existing == null)
            {
                throw new ArgumentNullException(nameof(existing));
            }

            if (string.IsNullOrWhiteSpace(middleware.Name))
            {
                return "Middleware must have a name.";
            }

            // Rejects numeric values cast to MiddlewareType that name no member.
            if (!Enum.IsDefined(typeof(MiddlewareType), middleware.Type))
            {
                return $"'{middleware.Type}' is not a middleware type.";
            }

            if (middleware.Timeout < 1)
            {
                return "Middleware timeout must be at least 1 second.";
            }

            // Comparing Ids lets an update keep its own name. An entry with a different Id whose
            // name matches by EqualsIgnoreCase is a conflict.
            if (existing.Any(m => m.Id != middleware.Id &&
                                 middleware.Name.EqualsIgnoreCase(m.Name)))
            {
                return $"A middleware named '{middleware.Name}' already exists.";
            }

            // The script is parsed last, so field errors are reported without parsing it.
            return GetScriptError(middleware.Type, middleware.ScriptBlock);
        }
    }
}

/*
 * Turns a RequestResult into an MVC action result. NotAuthorized becomes 403, BadRequest 400 and
 * NotFound 404, and any other type serializes the result's Data as JSON.
 */
using Microsoft.AspNetCore.Mvc;

namespace PowerShellUniversal
{
    public static class RequestResultExtensions
    {
        public static IActionResult ToActionResult<T>(this RequestResult<T> result)
        {
            return result.Type switch
            {
                RequestResultType.NotAuthorized => new StatusCodeResult(StatusCodes.Status403Forbidden),
                RequestResultType.BadRequest => new BadRequestResult(),
                RequestResultType.NotFound => new NotFoundResult(),
                _ => new JsonResult(result.Data)
            };
        }

        /// <summary>
        /// Uses the same mapping, but runs the transform only on the fallthrough branch, so it is
        /// never called for error results.
        /// </summary>
        public static IActionResult ToActionResult<T, T2>(this RequestResult<T> result, Func<T, T2> transform)
        {
            return result.Type switch
            {
                RequestResultType.NotAuthorized => new StatusCodeResult(StatusCodes.Status403Forbidden),
                RequestResultType.BadRequest => new BadRequestResult(),
                RequestResultType.NotFound => new NotFoundResult(),
                _ => new JsonResult(transform(result.Data))
            };
        }
    }
}

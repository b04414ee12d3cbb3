using Microsoft.AspNetCore.Mvc;

namespace PowerShellUniversal
{
    public static class RequestResultExtensions
    {
        public static IActionResult ToActionResult<T>(this RequestResult<T> result)
        {
            return result.Type switch
            {
                RequestResultType.Forbidden => new StatusCodeResult(StatusCodes.Status403Forbidden),
                RequestResultType.Error => new BadRequestResult(),
                RequestResultType.NotFound => new NotFoundResult(),
                RequestResultType.Created => new EmptyResult(),
                _ => new JsonResult(result.Data)
            };
        }

        public static IActionResult ToActionResult<T, T2>(this RequestResult<T> result, Func<T, T2> transform)
        {
            return result.Type switch
            {
                RequestResultType.Forbidden => new StatusCodeResult(StatusCodes.Status403Forbidden),
                RequestResultType.Error => new BadRequestResult(),
                RequestResultType.NotFound => new NotFoundResult(),
                RequestResultType.Created => new EmptyResult(),
                _ => new JsonResult(transform(result.Data))
            };
        }
    }
}

/*
 * Outcome categories for a response, from success to internal server error.
 */
namespace PowerShellUniversal
{
    public enum ResponseType
    {
        Success,
        NotFound,
        NotAuthorized,
        BadRequest,
        InternalServerError
    }
}

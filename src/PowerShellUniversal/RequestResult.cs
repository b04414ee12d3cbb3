/*
 * Pairs a typed payload with a result status. NotFound has the value 0, so an unset Type reads as
 * NotFound.
 */
using System;

namespace PowerShellUniversal
{
    public class RequestResult<T>
    {
        public T Data { get; set; }
        public RequestResultType Type { get; set; }
    }

    public enum RequestResultType
    {
        NotFound = 0,
        NotAuthorized = 1,
        Success = 2,
        BadRequest = 3
    }
}

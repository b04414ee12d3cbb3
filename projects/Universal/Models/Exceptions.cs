using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// The server answered that the requested object does not exist (HTTP 404).
    /// </summary>
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException() : base("The object was not found.")
        {
        }
    }

    /// <summary>
    /// An API endpoint answered with a status outside 200-299; the full response travels with it.
    /// </summary>
    public class ApiResponseException : Exception
    {
        public ApiResponseException(ApiResponse response, string message) : base(message)
        {
            Response = response;
        }

        public ApiResponse Response { get; }
    }
}

/*
 * Wraps a command result as a JSON string plus a result type. The body constructor maps a null
 * result to NotFound, and serializes any other result with Newtonsoft into Body.
 */
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    public class RemoteCommandResponse
    {
        /// <summary>
        /// Leaves Body null and Type at its default, which is NotFound (0).
        /// </summary>
        public RemoteCommandResponse()
        {
        }

        public RemoteCommandResponse(object body)
        {
            if (body == null)
            {
                Type = RequestResultType.NotFound;
            }
            else
            {
                Type = RequestResultType.Success;
                Body = JsonConvert.SerializeObject(body);
            }
        }

        public string Body { get; set; }
        public RequestResultType Type { get; set; }
    }
}

/*
 * Builds one ApiResponse from its parameters in EndProcessing and writes it to the pipeline, so it
 * is emitted once after all input. Body and Data sit in separate parameter sets. Data is written
 * to a temporary file and attached as an ApiFile, while cookies and headers are flattened into
 * string key/value pairs.
 */
using System.Management.Automation;
using System.Collections;
using PowerShellUniversal;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUApiResponse", DefaultParameterSetName = "Body")]
    public class NewApiResponseCommand : PSCmdlet
    {
        [Parameter]
        public int StatusCode { get; set; } = 200;
        [Parameter(ParameterSetName= "Body")]
        public string Body { get; set; }
        [Parameter]
        public Hashtable Cookies { get; set; }
        [Parameter(ParameterSetName = "Data")]
        public byte[] Data { get; set; }
        [Parameter]
        public string ContentType { get; set; }
        [Parameter]
        public Hashtable Headers { get; set; }

        protected override void EndProcessing()
        {
            var apiResponse = new ApiResponse();

            if (Body != null)
            {
                apiResponse.Body = Body;
            }

            if (ContentType != null)
            {
                apiResponse.ContentType = ContentType;
            }

            if (Data != null)
            {
                // The raw bytes are not kept on the response; they go to a new temp file, and its
                // path plus ContentType (which may be null) make up the ApiFile.
                var fileName = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllBytes(fileName, Data);

                apiResponse.File = new ApiFile { FileName = fileName, ContentType = ContentType };
            }

            apiResponse.StatusCode = StatusCode;

            if (Cookies != null)
            {
                foreach (var key in Cookies.Keys)
                {
                    // Keys and values both pass through ToString, so a nested object is stored as
                    // its string form.
                    apiResponse.Cookies.Add(new KeyValue { Key = key.ToString(), Value = Cookies[key].ToString() });
                }
            }

            if (Headers != null)
            {
                foreach (var key in Headers.Keys)
                {
                    apiResponse.Headers.Add(new KeyValue { Key = key.ToString(), Value = Headers[key].ToString() });
                }
            }

            WriteObject(apiResponse);
        }
    }
}

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobLog : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Log { get;set; }
        [DataMember(Order = 3)]
        public bool Json { get; set; }

        /// <summary>
        /// Reads Log as a JSON array and writes each entry's Data followed by a newline.
        /// [{"Data":"a"},{"Data":"b"}] gives "a", newline, "b", newline. An entry without Data
        /// still adds a blank line. A plain-text log (Json false) is returned as it is. A null Log,
        /// or a Log that parses to null, falls back to the type name.
        /// </summary>
        public override string ToString()
        {
            if(Log is not null)
            {
                if(!Json)
                {
                    return Log;
                }

                if(JsonConvert.DeserializeObject<JArray>(Log) is JArray array)
                {
                    var logBuilder = new StringBuilder();

                    foreach (var entry in array)
                    {
                        logBuilder.AppendFormat("{0}{1}", entry["Data"]?.Value<string>(), Environment.NewLine);
                    }

                    return logBuilder.ToString();
                }
            }

            return base.ToString();
        }

    }
}

/*
 * Describes an HTTP request used to test an endpoint. The query string and headers are stored as
 * flat strings and exposed as dictionaries through unmapped properties that parse and rebuild them
 * on each access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PowerShellUniversal
{
    public class EndpointTestRequest : IModel
    {
        public string Url { get; set; }

        public string Method { get; set; }

        /// <summary>
        /// Each get parses a fresh dictionary, so adding to the returned instance does not change
        /// QueryStringParameter; assign a whole dictionary instead.
        /// </summary>
        [NotMapped]
        public Dictionary<string, string> QueryStringParameters
        {
            get
            {
                if (StringExtensions.IsNullOrEmpty(QueryStringParameter))
                {
                    return new Dictionary<string, string>();
                }

                // Splits on '&' then on the first '=' only, so "a=1&b=x%3Dy&c" gives a→1, b→x=y
                // and c→""; a repeated key makes ToDictionary throw.
                return QueryStringParameter
                    .Split('&')
                    .Select(pair => pair.Split(new[] { '=' }, 2))
                    .ToDictionary(
                        pair => Uri.UnescapeDataString(pair[0]),
                        pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            }
            set
            {
                if (value == null)
                {
                    QueryStringParameter = null;
                    return;
                }

                // Keys and values are percent-escaped so an '&' or '=' inside them survives a
                // round trip through the getter.
                QueryStringParameter = string.Join("&", value.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
            }
        }

        public string QueryStringParameter { get; set; }

        [NotMapped]
        public Dictionary<string, string> Headers
        {
            get
            {
                if (StringExtensions.IsNullOrEmpty(Header))
                {
                    return new Dictionary<string, string>();
                }

                // Lines split on newline with empty lines dropped, then on the first ':' only;
                // nothing is trimmed, so "Accept: text/html" yields the value " text/html".
                return Header
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new[] { ':' }, 2))
                    .ToDictionary(
                        line => line[0],
                        line => line.Length > 1 ? line[1] : "");
            }
            set
            {
                if (value == null)
                {
                    Header = null;
                    return;
                }

                // Writes one Key:Value per line with no space after the colon, the format the
                // getter reads back.
                Header = string.Join("\n", value.Select(pair => pair.Key + ":" + pair.Value));
            }
        }

        public string Header { get; set; }

        public string Body { get; set; }

        public string ContentType { get; set; }

        public string User { get; set; }

        public string[] Roles { get; set; }

        public bool Authenticate { get; set; }

        public long Id { get; set; }

        public Identity Identity { get; set; }
    }
}

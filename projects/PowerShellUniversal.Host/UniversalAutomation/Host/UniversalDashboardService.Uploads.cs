using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    public partial class UniversalDashboardService
    {
        /// <summary>
        /// Event data arrives as JSON. An object carrying the upload type name in its "$type"
        /// property (as Json.NET writes type names) becomes an Upload again; arrays are rehydrated
        /// item by item, and every other value is returned as it is.
        /// </summary>
        private static object RehydrateUploadValue(object value)
        {
            if (value is object[] items)
            {
                return items.Select(RehydrateUploadValue).ToArray();
            }

            if (value is not PSObject psObject || !string.Equals(psObject.Properties["$type"]?.Value as string, UploadTypeName, StringComparison.Ordinal))
            {
                return value;
            }

            var upload = new Upload();
            foreach (var property in typeof(Upload).GetProperties().Where(p => p.CanWrite))
            {
                var source = psObject.Properties[property.Name]?.Value;
                if (source != null)
                {
                    upload.GetType().GetProperty(property.Name)!.SetValue(upload, LanguagePrimitives.ConvertTo(source, property.PropertyType));
                }
            }

            return upload;
        }
    }
}

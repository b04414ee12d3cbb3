// Stand-in for the app framework's dashboard model (the framework is not in the tree): it holds
// the app object that New-UDApp returns so Publish-PSUStaticApp can write it as dashboard.json.
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Newtonsoft.Json;

namespace UniversalDashboard.Models
{
    public class Dashboard
    {
        public Dashboard(PSObject app)
        {
            if (app.BaseObject is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    Properties[entry.Key.ToString()] = entry.Value;
                }
            }
            else
            {
                foreach (var property in app.Properties)
                {
                    Properties[property.Name] = property.Value;
                }
            }
        }

        [JsonExtensionData]
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}

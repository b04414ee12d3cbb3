using System;
using System.Management.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UniversalDashboard.Utilities
{
    /// <summary>
    /// JSON contract for app output sent to the browser: property names are camel-cased while
    /// dictionary and hashtable keys stay as written, PowerShell objects are written as their
    /// properties (or their base value), and script blocks as their text.
    /// </summary>
    public class CustomContractResolver : DefaultContractResolver
    {
        public CustomContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy
            {
                ProcessDictionaryKeys = false,
                OverrideSpecifiedNames = false
            };
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);

            if (typeof(PSObject).IsAssignableFrom(objectType))
            {
                contract.Converter = new PSObjectConverter();
            }
            else if (typeof(ScriptBlock).IsAssignableFrom(objectType))
            {
                contract.Converter = new ScriptBlockConverter();
            }

            return contract;
        }

        private sealed class PSObjectConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType) => typeof(PSObject).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var psObject = (PSObject)value;

                // A wrapped value (string, hashtable, number...) is written as itself; a custom
                // object is written as its properties.
                if (psObject.BaseObject is not PSCustomObject)
                {
                    serializer.Serialize(writer, psObject.BaseObject);
                    return;
                }

                writer.WriteStartObject();
                foreach (var property in psObject.Properties)
                {
                    writer.WritePropertyName(property.Name);
                    serializer.Serialize(writer, property.Value);
                }

                writer.WriteEndObject();
            }
        }

        private sealed class ScriptBlockConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType) => typeof(ScriptBlock).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// A parameter value stored with a schedule, trigger or handler. Value holds the value
    /// serialized with PSSerializer; the typed views below read and write that text. When Variable
    /// is set, Value holds the serialized name of a secret variable instead of the value.
    /// </summary>
    [DataContract]
    public class ScheduleParameter : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Value { get; set; }

        [DataMember(Order = 4)]
        public string Type { get; set; }

        [DataMember(Order = 5)]
        public bool Variable { get; set; }

        /// <summary>
        /// The same parameter by name, stored value and kind (schedules.ps1 read again matches the stored rows).
        /// </summary>
        public override bool Equals(object obj) => obj is ScheduleParameter other && other.Name == Name && other.Value == Value && other.Variable == Variable;

        public override int GetHashCode() => HashCode.Combine(Name, Value, Variable);

        /// <summary>
        /// The values a select parameter offers. Not stored.
        /// </summary>
        [NotMapped]
        [DataMember(Order = 6)]
        public IEnumerable<string> ValidValues { get; set; }

        [NotMapped]
        [JsonIgnore]
        public bool BoolValue
        {
            get => Value != null && TryConvert<bool>(Value);
            set => Value = PSSerializer.Serialize(value);
        }

        [NotMapped]
        [JsonIgnore]
        public string StringValue
        {
            get => Value != null ? TryConvert<string>(Value) : null;
            set => Value = PSSerializer.Serialize(value);
        }

        [NotMapped]
        [JsonIgnore]
        public int IntegerValue
        {
            get => Value != null ? TryConvert<int>(Value) : 0;
            set => Value = PSSerializer.Serialize(value);
        }

        [NotMapped]
        [JsonIgnore]
        public DateTime DateValue
        {
            get => Value != null ? TryConvert<DateTime>(Value) : default;
            set => Value = PSSerializer.Serialize(value);
        }

        [NotMapped]
        [JsonIgnore]
        public IEnumerable<string> StringArrayValue
        {
            get => Value != null ? TryConvert<ArrayList>(Value)?.ToArray().OfType<string>().ToArray() : null;
            set => Value = value != null ? PSSerializer.Serialize(value.ToArray()) : null;
        }

        /// <summary>
        /// The value as text for display; a value that does not deserialize is shown as stored.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string DisplayValue
        {
            get
            {
                try
                {
                    return PSSerializer.Deserialize(Value)?.ToString();
                }
                catch
                {
                    return Value;
                }
            }
        }

        private static T TryConvert<T>(string value)
        {
            try
            {
                var deserialized = PSSerializer.Deserialize(value);

                if (deserialized is T result)
                {
                    return result;
                }

                if (deserialized is PSObject psObject && psObject.BaseObject is T baseResult)
                {
                    return baseResult;
                }
            }
            catch
            {
                // Text that is not CLIXML has no typed view.
            }

            return default;
        }
    }
}

/*
 * Holds one job parameter whose value is kept only as a PowerShell CLIXML string in Value, with
 * typed properties as views over that string. Each typed setter writes Value through
 * PSSerializer.Serialize, and some setters store null for a null input. Each getter deserializes
 * Value again on every read, so Value is the only state the typed views share. TryConvert returns
 * the deserialized object, or its PSObject base object, when it already has the requested type.
 * TryConvertFromString instead expects a serialized string and parses it. DisplayValue and
 * FormValue fall back to the raw Value when deserialization throws.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal;

[DataContract]
public class JobParameter : IModel
{    
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    [DataMember(Order = 3)]
    public string DisplayName { get; set; }

    [DataMember(Order = 4)]
    public string Type { get; set; }

    /// <summary>
    /// Job has no DataMember attribute, so data contract serialization leaves it out.
    /// </summary>
    public Job Job { get; set; }

    [DataMember(Order = 6)]
    public string Value { get; set; }

    [DataMember(Order = 7)]
    public Variable Variable { get; set; }

    [DataMember(Order = 8)]
    public bool IsVariable { get; set; }
    
    [DataMember(Order = 9)]
    public ParameterType DisplayType { get; set; }

    [DataMember(Order = 10)]
    public string JsonData { get; set; }
    
    [DataMember(Order = 11)]
    public PSUFile File { get; set; }
    
    [DataMember(Order = 12)]
    public long? FileId { get; set; }

    [JsonIgnore]
    public bool BoolValue 
    { 
        get 
        {
            // Gives false when Value is null or when the deserialized object is not a bool,
            // because TryConvert then returns default(bool).
            return Value != null && TryConvert<bool>(Value);
        }
        set 
        {
            Value = System.Management.Automation.PSSerializer.Serialize(value);
        }
    }

    [JsonIgnore]
    public string StringValue 
    { 
        get 
        {
            if (Value != null)
            {
                // Falls back to JSON when the stored object is not a plain string; for example, a
                // deserialized hashtable comes back as JSON text such as {"a":1}.
                return TryConvert<string>(Value) ?? TryConvertToJsonString(Value);
            }

            return null;
        }
        set 
        {
            Value = System.Management.Automation.PSSerializer.Serialize(value);
        }
    }

    [JsonIgnore]
    public string CredentialValue
    { 
        get 
        {
            if (Value != null)
            {
                return TryConvert<string>(Value);
            }

            return null;
        }
        set 
        {
            // Also sets IsVariable to true, which no other setter here changes.
            IsVariable = true;
            Value = System.Management.Automation.PSSerializer.Serialize(value);
        }
    }
    
    [JsonIgnore]
    public IEnumerable<string> StringArrayValue
    { 
        get 
        {
            if (Value != null)
            {
                // Only an ArrayList result is accepted, so any other deserialized shape gives
                // null. Elements that are not strings are dropped by OfType.
                var arrayList = TryConvert<System.Collections.ArrayList>(Value);

                return arrayList?.ToArray().OfType<string>().ToArray();
            }

            return null;
        }
        set 
        {
            Value = value != null ? System.Management.Automation.PSSerializer.Serialize(value.ToArray()) : null;
        }
    }
    
    [JsonIgnore]
    public int IntegerValue 
    { 
        get 
        {
            if (Value != null)
            {
                // Returns 0 when the stored object is not an int.
                return TryConvert<int>(Value);
            }

            return 0;
        }
        set 
        {
            Value = System.Management.Automation.PSSerializer.Serialize(value);
        }
    }

    [JsonIgnore]
    public DateTime DateValue 
    { 
        get 
        {
            if (Value != null)
            {
                return TryConvert<DateTime>(Value);
            }

            return default(DateTime);
        }
        set 
        {
            Value = System.Management.Automation.PSSerializer.Serialize(value);
        }
    }

    [NotMapped]
    [JsonIgnore]
    public DateTime? DateOnly
    { 
        get 
        {
            if (Value != null)
            {
                var date = TryConvertFromString<DateTime>(Value);
                // The setter stores a culture-dependent short date string, and DateTime.TryParse
                // reads it back. A failed parse yields default(DateTime), which is mapped to null
                // here.
                return date == default(DateTime) ? null : date;
            }

            return null;
        }
        set 
        {
            Value = value.HasValue ? System.Management.Automation.PSSerializer.Serialize(value.Value.ToShortDateString()) : null;
        }
    }

    [NotMapped]
    [JsonIgnore]
    public DateTime? TimeOnly
    { 
        get 
        {
            if (Value != null)
            {
                // Unlike DateOnly, a failed parse returns default(DateTime) rather than null. A
                // parsed time-only string gets the current date from DateTime.TryParse.
                return TryConvertFromString<DateTime>(Value);
            }

            return null;
        }
        set 
        {
            Value = value.HasValue ? System.Management.Automation.PSSerializer.Serialize(value.Value.ToShortTimeString()) : null;
        }
    }

    [JsonIgnore]
    public string SecureStringValue 
    { 
        get 
        {
            if (Value != null)
            {
                return TryConvert<System.Security.SecureString>(Value).FromSecureString();
            }

            return null;
        }
        set 
        {
            Value = value != null ? System.Management.Automation.PSSerializer.Serialize(value.ToSecureString()) : null;
        }
    }

    /// <summary>
    /// Casts the deserialized object to string, so any non-string throws InvalidCastException; that
    /// is caught and default(T) is returned. Only DateTime, bool, int and string[] are handled, and
    /// string[] splits on commas with empty entries removed, so "a,,b" becomes ["a","b"]. Any other
    /// T returns default.
    /// </summary>
    private static T TryConvertFromString<T>(string value)
    {
        try 
        {
            var result = (string)System.Management.Automation.PSSerializer.Deserialize(value);

            if (typeof(T) == typeof(DateTime))
            {
                if (DateTime.TryParse(result, out var dt))
                {
                    return (T)(object)dt;
                }
            }
            else if (typeof(T) == typeof(bool)) 
            {
                if (bool.TryParse(result, out var b))
                {
                    return (T)(object)b;
                }
            }
            else if (typeof(T) == typeof(int))
            {
                if (int.TryParse(result, out var i))
                {
                    return (T)(object)i;
                }
            }
            else if (typeof(T) == typeof(string[]))
            {
                return (T)(object)result.Split(new char [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
        } 
        catch
        {
            
        }

        return default(T);

    }

    /// <summary>
    /// Has no exception handling, so a Value that PSSerializer cannot deserialize throws out of the
    /// calling getter.
    /// </summary>
    private static T TryConvert<T>(string value)
    {
        var serializedValue = System.Management.Automation.PSSerializer.Deserialize(value);

        if (serializedValue is T result)
        {
            return result;
        }

        if (serializedValue is System.Management.Automation.PSObject psObject)
        {
            var baseObject = psObject.BaseObject;

            if (baseObject is T psObjectResult)
            {
                return psObjectResult;
            }
        }

        return default(T);
    }

    /// <summary>
    /// Checks IDictionary before PSObject so a plain dictionary is written as JSON directly. A
    /// PSObject wrapping a dictionary serializes that dictionary; otherwise its gettable properties
    /// are written as a name/value map, or its base object when it has no properties. Any exception
    /// gives null.
    /// </summary>
    private static string TryConvertToJsonString(string value)
    {   
        try
        {
            var serializedValue = System.Management.Automation.PSSerializer.Deserialize(value);

            if (serializedValue == null)
            {
                return default;
            }

            if (serializedValue is System.Collections.IDictionary dictionary)
            {
                return JsonConvert.SerializeObject(dictionary);
            }
            
            if (serializedValue is System.Management.Automation.PSObject psObject)
            {
                if (psObject.BaseObject is System.Collections.IDictionary baseDictionary)
                {
                    return JsonConvert.SerializeObject(baseDictionary);
                }

                var properties = psObject.Properties.Where(m => m.IsGettable).ToDictionary(m => m.Name, m => m.Value);

                return properties.Any() ? JsonConvert.SerializeObject(properties) : JsonConvert.SerializeObject(psObject.BaseObject);
            }

            return JsonConvert.SerializeObject(serializedValue);
        }
        catch 
        {

        }

        return default;
    }

    public IEnumerable<string> ValidValues { get; set; }

    public string DisplayValue 
    { 
        get 
        {
            try 
            {
                // If deserialization throws, or yields null so ToString throws, the raw Value
                // string is returned instead.
                return System.Management.Automation.PSSerializer.Deserialize(Value).ToString();
            } 
            catch 
            {
                return Value;
            }
        } 
    }

    [JsonProperty("formValue")]
    public object FormValue 
    { 
        get 
        {
            try 
            {
                // Unwraps a PSObject so JSON output shows the underlying object rather than the
                // wrapper.
                var obj = System.Management.Automation.PSSerializer.Deserialize(Value);

                if (obj is System.Management.Automation.PSObject psObject)
                {
                    return psObject.BaseObject;
                }

                return obj;
            } 
            catch 
            {
                return Value;
            }
        } 
        // The setter discards assignments, so a formValue read from JSON never changes Value.
        set 
        {

        }
    }
}

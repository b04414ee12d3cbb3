/*
 * Small serializable request and response wrappers, each with DataMember Order values fixing its
 * wire layout. LongRequest and StringRequest use implicit conversions, so plain long and string
 * values can be passed where a request object is expected. Response<T> pairs a value with a
 * ResponseType and switches to NotFound when built from a default value. The other classes bundle
 * names, secrets, sync flags, terminal commands, translation keys and websocket event data.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class KeyValueUpload
{
    [DataMember(Order = 1)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new Upload instead of null.
    /// </summary>
    [DataMember(Order = 2)]
    public Upload Value { get; set; } = new Upload();

}

[DataContract]
public class LongRequest
{
    public LongRequest()
    {

    }

    public LongRequest(long value)
    {
        Value = value;
    }

    [DataMember(Order = 1)]
    public long Value { get; set; }

    /// <summary>
    /// Reads d.Value, so converting a null LongRequest throws NullReferenceException.
    /// </summary>
    public static implicit operator long(LongRequest d) => d.Value;

    /// <summary>
    /// Together with the conversion above, 5 can be passed as a LongRequest, and a LongRequest
    /// holding 5 reads back as 5.
    /// </summary>
    public static implicit operator LongRequest(long b) => new LongRequest(b);
}

[DataContract]
public class Modules
{
    [DataMember(Order = 1)]
    public string Environment { get; set; } = string.Empty;
    [DataMember(Order = 2)]
    public List<Module> InstalledModules { get; set; } = new List<Module>();
}

[DataContract]
public class Response<T>
{
    public Response()
    {

    }

    /// <summary>
    /// Compares value with default(T), which is null for reference types and zero for numbers. So
    /// new Response&lt;long&gt;(0) and new Response&lt;string&gt;(null) both get Type NotFound and
    /// leave Value at its default, while new Response&lt;string&gt;("x") stores Value and leaves
    /// Type at ResponseType's default.
    /// </summary>
    public Response(T value)
    {
        if (EqualityComparer<T>.Default.Equals(value, default(T)))
        {
            Type = ResponseType.NotFound;
        }
        else
        {
            Value = value;
        }
    }

    /// <summary>
    /// Sets only Type; Value stays default(T).
    /// </summary>
    public Response(ResponseType type)
    {
        Type = type;
    }

    [DataMember(Order = 1)]
    public T Value { get; set; }

    [DataMember(Order = 2)]
    public ResponseType Type { get; set; }
}

[DataContract]
public class SecretRequest
{
    [DataMember(Order = 1)]
    public string Name { get; set; }
    [DataMember(Order = 2)]
    public string[] Roles { get; set; }
    [DataMember(Order = 3)]
    public string Environment { get; set; }
}

[DataContract]
public class SecretResponse
{
    [DataMember(Order = 1)]
    public string UserName { get; set; } = string.Empty;
    [DataMember(Order = 2)]
    public string Password { get; set; } = string.Empty;
    [DataMember(Order = 3)]
    public string Secret { get; set; }
}

[DataContract]
public class StringRequest
{
    public StringRequest()
    {

    }

    /// <summary>
    /// A null argument stores null, replacing the empty default of Value.
    /// </summary>
    public StringRequest(string value)
    {
        Value = value;
    }

    [DataMember(Order = 1)]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Only string to StringRequest converts implicitly; there is no conversion back to string.
    /// </summary>
    public static implicit operator StringRequest(string b) => new StringRequest(b);
}

[DataContract]
public class SyncComponentRequest
{
    [DataMember(Order = 1)]
    public string Id { get; set; } = string.Empty;
    [DataMember(Order = 2)]
    public bool Broadcast { get;set; }
}

[DataContract]
public class SyncRequest
{
    [DataMember(Order = 1)]
    public string File { get; set; } = string.Empty;
    /// <summary>
    /// Order 0 puts Reset ahead of File even though it is declared after it.
    /// </summary>
    [DataMember(Order = 0)]
    public bool Reset { get; set; }
}

[DataContract]
public class TerminalCommand
{
    [DataMember(Order = 1)]
    public TerminalInstance Terminal { get; set; } = new TerminalInstance();

    [DataMember(Order = 2)]
    public string Command { get; set; } = string.Empty;
}

[DataContract]
public class TranslationRequest
{
    [DataMember(Order = 1)]
    public string Key { get; set; }

    [DataMember(Order = 2)]
    public string LanguageId { get; set; }
}

[DataContract]
public class WebsocketEvent
{
    [DataMember(Order = 1)]
    public string Group {get;set;}
    [DataMember(Order = 2)]
    public string Data {get;set;}
    [DataMember(Order = 3)]
    public string ConnectionId { get; set; }
    [DataMember(Order = 4)]
    public string Command { get; set; }
    [DataMember(Order = 5)]
    public string Parameters { get; set; }
    [DataMember(Order = 6)]
    public string Computer { get; set; }
    [DataMember(Order = 7)]
    public int Timeout { get; set; }
    [DataMember(Order = 8)]
    public string ComputerGroup { get; set; }
}

[DataContract]
public class WebsocketEventResponse
{
    [DataMember(Order = 1)]
    public string Data { get; set; }
    /// <summary>
    /// Starts as an empty list, so outputs can be added without creating it first.
    /// </summary>
    [DataMember(Order = 2)]
    public List<JobOutput> JobOutputs { get; set; } = new List<JobOutput>();
    [DataMember(Order = 3)]
    public bool Complete { get;set; }
    [DataMember(Order = 4)]
    public bool Timeout { get; set; }
    [DataMember(Order = 5)]
    public string TerminatingError { get; set; }
}

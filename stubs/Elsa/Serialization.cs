// Stand-in for the Elsa workflow library, written from this code base's calls: the JSON form of activities and definitions.
using System.Text.Json;
using System.Text.Json.Serialization;
using Elsa.Expressions.Models;
using Elsa.Workflows.Models;
using Elsa.Workflows.Serialization;

namespace Elsa.Workflows
{
    public interface IActivitySerializer
    {
        string Serialize(object value);
        T Deserialize<T>(string serializedValue);
    }

    /// <summary>
    /// Reads and writes workflow definitions and activities. An activity is written with its
    /// "type"; it is read back by the constructor of the registered descriptor of that type.
    /// </summary>
    internal sealed class ActivitySerializer : IActivitySerializer
    {
        private readonly JsonSerializerOptions _options;

        public ActivitySerializer(IActivityRegistry registry)
        {
            _options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter(), new ActivityJsonConverter(registry) }
            };
        }

        public string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), _options);

        public T Deserialize<T>(string serializedValue) => JsonSerializer.Deserialize<T>(serializedValue, _options)!;
    }
}

namespace Elsa.Workflows.Serialization
{
    internal sealed class ActivityJsonConverter(IActivityRegistry registry) : JsonConverter<IActivity>
    {
        public override IActivity? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            var element = document.RootElement.Clone();
            if (element.ValueKind == JsonValueKind.Null)
                return null;

            var type = element.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
            var descriptor = registry.Find(type!) ?? throw new JsonException($"Unknown activity type '{type}'.");
            return descriptor.Constructor(new ActivityConstructorContext(descriptor, element, options)).Activity;
        }

        public override void Write(Utf8JsonWriter writer, IActivity value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    /// <summary>An input is stored as its expression: <c>{"expression":{"type":"Literal","value":...}}</c>.</summary>
    internal sealed class InputJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) =>
            typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Input<>);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(InputJsonConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

        private sealed class InputJsonConverter<T> : JsonConverter<Input<T>>
        {
            public override Input<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                using var document = JsonDocument.ParseValue(ref reader);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Null)
                    return null;
                if (!root.TryGetProperty("expression", out var expression))
                    throw new JsonException("An input must have an expression.");

                var type = expression.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : Expression.LiteralType;
                var value = expression.TryGetProperty("value", out var valueElement) ? valueElement : default;
                if (type == Expression.LiteralType)
                {
                    if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                        return new Input<T>(default(T)!);
                    return new Input<T>(typeof(T) == typeof(object) ? (T)ToPlain(value)! : value.Deserialize<T>(options)!);
                }

                return new Input<T>(new Expression { Type = type!, Value = ToPlain(value) });
            }

            public override void Write(Utf8JsonWriter writer, Input<T> value, JsonSerializerOptions options)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("expression");
                writer.WriteStartObject();
                writer.WriteString("type", value.Expression?.Type ?? Expression.LiteralType);
                writer.WritePropertyName("value");
                var inner = value.Expression?.Value;
                JsonSerializer.Serialize(writer, inner, inner?.GetType() ?? typeof(object), options);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
        }

        /// <summary>A JSON value as the plain .NET value it was written from.</summary>
        private static object? ToPlain(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var i) ? i : value.TryGetInt64(out var l) ? l : value.GetDouble(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.Clone()
        };
    }
}

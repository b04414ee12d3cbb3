/*
 * Builds copies of middleware inputs with secrets replaced by a fixed mask, for job parameters,
 * plain dictionaries and model objects. Job parameters are masked by their declared type, or by
 * their deserialized value being a SecureString or PSCredential. Model snapshots read the public
 * properties by reflection. They mask by value type, by property names containing secret-like
 * words, and by rules for secret variables and credential-typed schedule parameters. Nested
 * models, dictionaries and lists recurse, sharing a reference-identity set that cuts cycles.
 * Anything that is not a known immutable value, model, dictionary or list becomes the mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security;

namespace PowerShellUniversal
{
    /// <summary>
    /// Redacts middleware script parameters. Values explicitly stored as SecureString or
    /// PSCredential are redacted.
    /// </summary>
    public static class MiddlewareRedaction
    {
        /// <summary>
        /// Snapshots keep a null secret as null. RedactParameter masks by declared type even when
        /// the value is null.
        /// </summary>
        public const string Redacted = "********";
        public static IDictionary<string, object> RedactParameters(IEnumerable<JobParameter> parameters)
        {
            // Keys compare case-insensitively, so two parameters whose names differ only by case
            // collapse into one entry, and the later one wins.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (parameters == null)
            {
                return values;
            }

            foreach (var parameter in parameters)
            {
                // Unnamed parameters are dropped rather than stored under an empty name.
                if (string.IsNullOrWhiteSpace(parameter.Name))
                {
                    continue;
                }

                values[parameter.Name] = RedactParameter(parameter);
            }

            return values;
        }

        public static IDictionary<string, object> RedactParameters(IDictionary parameters)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (parameters == null)
            {
                return values;
            }

            foreach (DictionaryEntry entry in parameters)
            {
                var name = entry.Key?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Unlike the job-parameter overload, values here are checked only by runtime type
                // and are kept as they are, whether or not they are wrapped in a PSObject.
                values[name] = IsSecret(entry.Value) ? Redacted : entry.Value;
            }

            return values;
        }

        private static object RedactParameter(JobParameter parameter)
        {
            // The declared type is checked first, so a credential parameter is masked without
            // deserializing its value. The substring test also matches names such as
            // SecureString[].
            if (parameter.DisplayType == ParameterType.Credential ||
                parameter.DisplayType == ParameterType.SecureString ||
                (parameter.Type != null &&
                 (parameter.Type.IndexOf("SecureString", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  parameter.Type.IndexOf("PSCredential", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                return Redacted;
            }

            // Variable parameters skip deserialization and return the stored Value unchanged.
            if (parameter.IsVariable)
            {
                return parameter.Value;
            }

            object value;
            try
            {
                // Value is parsed as CLIXML text. If it fails to parse, the raw string is kept and
                // checked like any other value.
                value = parameter.Value == null ? null : PSSerializer.Deserialize(parameter.Value);
            }
            catch
            {
                value = parameter.Value;
            }

            if (!IsSecret(value))
            {
                // PSObject wrappers are removed so the result is the underlying .NET value.
                return value is PSObject psObject ? psObject.BaseObject : value;
            }

            return Redacted;
        }

        private static bool IsSecret(object value)
        {
            // The value is unwrapped first, so a PSObject around a SecureString still counts as
            // secret.
            var baseObject = value is PSObject psObject ? psObject.BaseObject : value;
            return baseObject is SecureString || baseObject is PSCredential;
        }

        /// <summary>
        /// Matched as case-insensitive substrings of a property or key name, and only when the
        /// value is a string. For example, DbPassword or accessToken.
        /// </summary>
        private static readonly string[] SecretPropertyNames =
        {
            "Password",
            "Secret",
            "Token",
            "ApiKey",
            "PrivateKey",
            "ConnectionString"
        };

        /// <summary>
        /// Compares by identity, ignoring any overridden Equals or GetHashCode, so the visiting set
        /// notices when the same instance reappears.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static ReferenceComparer Instance { get; } = new ReferenceComparer();
            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }

        public static IDictionary<string, object> Snapshot(IModel model)
        {
            // Returns null for a null model. Each call starts with a fresh visiting set.
            return model == null ? null : Snapshot(model, new HashSet<object>(ReferenceComparer.Instance));
        }

        private static IDictionary<string, object> Snapshot(IModel model, HashSet<object> visiting)
        {
            // The set holds only the current path, so a model reached along two separate branches
            // is snapshotted twice. Only a true cycle yields this marker.
            if (!visiting.Add(model))
            {
                return new Dictionary<string, object> { ["CircularReference"] = Redacted };
            }

            // Variables marked secret or backed by a vault have their Value and DisplayValue
            // masked whatever their type.
            var secretModel = model is Variable variable && (variable.Secret || !string.IsNullOrEmpty(variable.Vault));
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
            foreach (var property in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers and write-only properties cannot be read without arguments, so they are
                // skipped.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                object value;
                try
                {
                    value = property.GetValue(model);
                }
                catch (TargetInvocationException)
                {
                    // A getter that throws drops only that property from the snapshot.
                    continue;
                }

                // For example, a string property named ApiKeyHint is masked because it contains
                // ApiKey, while an int property named TokenCount is kept.
                var secret = IsSecret(value) ||
                             (value is string && SecretPropertyNames.Any(name =>
                                 property.Name.AsSpan().Contains(name.AsSpan(), StringComparison.OrdinalIgnoreCase))) ||
                             (secretModel && (property.Name == "Value" || property.Name == "DisplayValue"));
                value = secret || IsSensitiveScheduleParameterValue(model, property.Name)
                    ? value == null ? null : Redacted
                    : SnapshotValue(value, visiting);

                values[property.Name] = value;
            }
            }
            finally
            {
                // Removing the model on exit keeps the set to the current path, also when a nested
                // snapshot throws.
                visiting.Remove(model);
            }

            return values;
        }

        private static object SnapshotValue(object value, HashSet<object> visiting)
        {
            if (value is null) return null;
            if (value is PSObject psObject) value = psObject.BaseObject;
            if (value is null) return null;
            // Immutable values are returned unchanged. Only models, dictionaries and lists are
            // copied.
            if (IsImmutableValue(value)) return value;
            if (value is IModel nestedModel) return Snapshot(nestedModel, visiting);

            if (value is IDictionary dictionary)
            {
                // A dictionary already on the current path becomes the mask string, not a marker
                // dictionary.
                if (!visiting.Add(value)) return Redacted;
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        // A null key becomes the empty string. Keys that stringify alike, such as
                        // 1 and "1", or that differ only by case, overwrite each other.
                        var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty;
                        values[key] = IsSecret(entry.Value) ||
                            (entry.Value is string && SecretPropertyNames.Any(name =>
                                key.AsSpan().Contains(name.AsSpan(), StringComparison.OrdinalIgnoreCase)))
                            ? entry.Value == null ? null : Redacted
                            : SnapshotValue(entry.Value, visiting);
                    }
                }
                finally { visiting.Remove(value); }
                return values;
            }

            if (value is IList list)
            {
                if (!visiting.Add(value)) return Redacted;
                try
                {
                    // ToArray runs inside the try block, so every item is snapshotted before the
                    // list leaves the visiting set; the Select alone would run lazily after
                    // removal.
                    return list.Cast<object>().Select(item => SnapshotValue(item, visiting)).ToArray();
                }
                finally { visiting.Remove(value); }
            }

            // Other objects, such as plain classes or enumerables that are not lists, are masked
            // whole rather than walked.
            return Redacted;
        }

        private static bool IsSensitiveScheduleParameterValue(IModel model, string propertyName)
        {
            // For schedule parameters typed SecureString or PSCredential, DisplayValue and
            // SecureStringValue are always masked. Value and ObjectValue are masked only when the
            // parameter is not a variable.
            return model is ScheduleParameter scheduleParameter &&
                   scheduleParameter.Type != null &&
                   (scheduleParameter.Type.AsSpan().Contains("SecureString".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    scheduleParameter.Type.AsSpan().Contains("PSCredential".AsSpan(), StringComparison.OrdinalIgnoreCase)) &&
                   (propertyName == "DisplayValue" ||
                    propertyName == "SecureStringValue" ||
                    (!scheduleParameter.Variable && (propertyName == "Value" || propertyName == "ObjectValue")));
        }

        private static bool IsImmutableValue(object value)
        {
            var type = value.GetType();

            // IsPrimitive covers types such as int, bool, char and double. Decimal is not
            // primitive, so it is listed separately.
            return value is string ||
                   value is Uri ||
                   value is Type ||
                   type.IsPrimitive ||
                   type.IsEnum ||
                   value is decimal ||
                   value is DateTime ||
                   value is DateTimeOffset ||
                   value is TimeSpan ||
                   value is Guid;
        }
    }
}

/*
 * Converts secret values to and from a storable form: Normalize flattens a PSCredential into a
 * PSObject holding UserName and a plain-text Password, and Deserialize reverses that, rebuilding a
 * PSCredential from those two properties.
 */
using System.Management.Automation;
using System.Security;

namespace PowerShellUniversal.Secrets
{
    static class SecretValueSerializer
    {
        public static object Normalize(object value)
        {
            if (value is PSCredential credential)
            {
                return new PSObject(new
                {
                    credential.UserName,
                    Password = credential.Password.FromSecureString()
                });
            }

            return value;
        }

        public static T Deserialize<T>(string value)
        {
            object deserialized;

            try
            {
                deserialized = PSSerializer.Deserialize(value);
            }
            catch
            {
                deserialized = value;
            }

            if (deserialized is PSObject psObject && typeof(T) == typeof(PSCredential))
            {
                var userName = psObject.Properties["UserName"].Value as string;
                // Password may arrive as a SecureString or as plain text, which ToSecureString
                // converts.
                var secureString = psObject.Properties["Password"].Value as SecureString
                    ?? (psObject.Properties["Password"].Value as string).ToSecureString();

                return (T)(object)new PSCredential(userName, secureString);
            }

            if (deserialized is T converted)
            {
                return converted;
            }

            // A direct cast is the last resort and throws when the types do not match.
            return (T)deserialized;
        }
    }
}

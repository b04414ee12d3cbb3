/*
 * Looks up a configuration secret's value by name.
 */
namespace UniversalAutomation
{
    public interface IConfigSecretManager
    {
        string GetSecret(string name);
    }
}

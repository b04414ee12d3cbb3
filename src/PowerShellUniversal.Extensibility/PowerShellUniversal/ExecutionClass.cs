/*
 * Looks up stored values by name through a static service provider that must be set before any
 * call. Variables come from the database and are deserialized from PowerShell's CLIXML text;
 * secrets come from the client. Each lookup returns null when the provider is unset or nothing
 * matches.
 */
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal;

public class ExecutionClass
{
    public static IServiceProvider ServiceProvider { get; set; }

    public static object GetVariable(string name)
    {
        var db = ServiceProvider?.GetRequiredService<IDatabase>();
        if( db == null ) {
            return null;
        }

        // Takes the first variable whose Name equals the argument exactly; a missing row or a null
        // Value both end in null.
        var variable = db.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == name).ToResult();
        if (variable?.Value != null)
        {
            return PSSerializer.Deserialize(variable.Value);
        }

        return null;
    }

    public static string GetSecretString(string name)
    {
        var client = ServiceProvider?.GetRequiredService<IClient>();
        var secret = client?.GetSecret(new SecretRequest()
        {
            Name = name
        }).ToResult();
        // A secret that has a user name is a credential, so this returns null for it and
        // GetSecretCredential must be used.
        if (secret is { } && secret.UserName.IsNullOrEmpty())
        {
            return secret.Secret;
        }

        return null;
    }

    public static PSCredential GetSecretCredential(string name)
    {
        var client = ServiceProvider?.GetRequiredService<IClient>();

        var secret = client?.GetSecret(new SecretRequest()
        {
            Name = name
        }).ToResult();
        if (secret is { } && secret.UserName.IsNullOrEmpty() == false)
        {
            return new PSCredential(secret.UserName, secret.Password.ToSecureString());
        }

        return null;
    }
}

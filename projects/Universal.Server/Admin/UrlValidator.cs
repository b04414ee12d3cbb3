namespace PowerShellUniversal;

/// <summary>
/// Checks the web addresses an item carries before it is saved.
/// </summary>
public interface IUrlValidator
{
    /// <summary>Throws ArgumentException when an address of the item is not an absolute http(s) URL.</summary>
    void Validate(object item);
}

/// <summary>
/// Every non-empty string property named *Url or *Uri must hold an absolute http or https address.
/// </summary>
[Service(typeof(IUrlValidator), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton)]
internal sealed class UrlValidator : IUrlValidator
{
    public void Validate(object item)
    {
        if (item is null)
        {
            return;
        }

        foreach (var property in item.GetType().GetProperties())
        {
            if (property.PropertyType != typeof(string) || property.GetIndexParameters().Length != 0
                || !(property.Name.EndsWith("Url", StringComparison.Ordinal) || property.Name.EndsWith("Uri", StringComparison.Ordinal))
                || property.GetValue(item) is not string value || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                throw new ArgumentException($"{property.Name} must be an absolute http or https URL.", property.Name);
            }
        }
    }
}

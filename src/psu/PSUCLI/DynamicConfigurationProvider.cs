/*
 * Supplies configuration from memory, holding one entry under Secrets:Database:EncryptionKey. The
 * provider is built once in the constructor, and Build returns that same instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;

namespace PSUCLI;

public class DynamicConfigurationProvider : IConfigurationSource
{
    public DynamicConfigurationProvider()
    {
        var settings = new MemoryConfigurationSource()
        {
            InitialData = new List<KeyValuePair<string, string>>()
        };

        // Append returns a new sequence, so its result has to be assigned back to InitialData.
        settings.InitialData = settings.InitialData.Append(new KeyValuePair<string, string>(
            "Secrets:Database:EncryptionKey", "<encryption-key>"));

        Provider = new MemoryConfigurationProvider(settings);
    }

    public MemoryConfigurationProvider Provider { get; }
    
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return Provider;
    }
}

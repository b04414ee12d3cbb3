using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using SshKey = PowerShellUniversal.Models.SshKey;

namespace PowerShellUniversal.Git;

/// <summary>
/// The SSH keys of the git settings (the admin console's create and delete). A new key is an RSA
/// pair made here: the public key in OpenSSH's one-line form (to add to the git host), the private
/// key as PEM, kept encrypted by the secret manager; GitService writes it out for ssh when a
/// computer's settings name the key.
/// </summary>
[Service(typeof(IModelService<SshKey>), ServiceLifetime.Transient, RequiresDatabase = true)]
public class SshKeyModelService : IModelService<SshKey>
{
    private readonly IDatabase _database;
    private readonly IServiceProvider _serviceProvider;

    public SshKeyModelService(IDatabase database, IServiceProvider serviceProvider)
    {
        _database = database;
        _serviceProvider = serviceProvider;
    }

    [Permission("platform.sshkeys", "create")]
    public async Task<SshKey> CreateAsync(ModelOperationContext<SshKey> context)
    {
        var key = context.Item;
        if (string.IsNullOrEmpty(key.PrivateKey))
        {
            using var rsa = RSA.Create(3072);
            key.PublicKey = $"ssh-rsa {Convert.ToBase64String(PublicKeyBlob(rsa.ExportParameters(false)))} {key.Name}";
            key.PrivateKey = rsa.ExportRSAPrivateKeyPem();
        }

        key.PrivateKey = _serviceProvider.GetService<ISecretManagerService>()?.EncryptString(key.PrivateKey) ?? key.PrivateKey;
        key.Timestamp = DateTime.UtcNow;
        return await _database.GetTable<SshKey>().InsertAsync(key);
    }

    [Permission("platform.sshkeys", "delete")]
    public Task DeleteAsync(ModelOperationContext<SshKey> context) => _database.GetTable<SshKey>().DeleteAsync(context.Item);

    [Permission("platform.sshkeys", "update")]
    public async Task<SshKey> UpdateAsync(ModelOperationContext<SshKey> context)
    {
        await _database.GetTable<SshKey>().UpdateAsync(context.Item);
        return context.Item;
    }

    [Permission("platform.sshkeys", "read")]
    public async Task<SshKey> Get(LongRequest id) => await _database.GetTable<SshKey>().GetAsync(id);

    [Permission("platform.sshkeys", "read")]
    public async Task<IEnumerable<SshKey>> GetAll() => await _database.GetTable<SshKey>().GetAsync();

    /// <summary>
    /// The ssh-rsa public key blob: the type, the exponent and the modulus, each length-prefixed
    /// (the numbers as positive big-endian integers).
    /// </summary>
    private static byte[] PublicKeyBlob(RSAParameters parameters)
    {
        using var stream = new MemoryStream();
        void Write(byte[] value, bool number)
        {
            var pad = number && value.Length > 0 && value[0] >= 0x80;
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, value.Length + (pad ? 1 : 0));
            stream.Write(length);
            if (pad)
            {
                stream.WriteByte(0);
            }

            stream.Write(value);
        }

        Write("ssh-rsa"u8.ToArray(), false);
        Write(parameters.Exponent!, true);
        Write(parameters.Modulus!, true);
        return stream.ToArray();
    }
}

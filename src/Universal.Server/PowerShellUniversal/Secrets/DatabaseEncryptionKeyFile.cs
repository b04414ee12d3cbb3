namespace PowerShellUniversal.Secrets;

public static class DatabaseEncryptionKeyFile
{
    public static string GetPath(string keyFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyFile);

        // Expand environment variable references (%VAR%) supplied by operators before
        // reading the key file. Leaves the input untouched if no variable references are present.
        return Environment.ExpandEnvironmentVariables(keyFile);
    }

    public static byte[] Read(string keyFile)
    {
        return Convert.FromBase64String(File.ReadAllText(GetPath(keyFile)));
    }
}

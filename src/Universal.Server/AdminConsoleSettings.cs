/*
 * Reads the AdminConsole:Wasm configuration value as a yes/no answer, treating a missing or blank
 * value as true.
 */
using Microsoft.Extensions.Configuration;

namespace Universal.Server
{
    internal static class AdminConsoleSettings
    {
        internal const string WasmSetting = "AdminConsole:Wasm";

        internal static bool IsWasmOffered(IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            var raw = configuration[WasmSetting]?.Trim();

            if (string.IsNullOrEmpty(raw))
            {
                return true;
            }

            if (bool.TryParse(raw, out var parsed))
            {
                return parsed;
            }

            // Anything bool.TryParse rejects ends here; for example " yes " is trimmed to "yes",
            // does not parse, and throws.
            throw new InvalidOperationException(
                $"The '{WasmSetting}' setting value '{raw}' is not supported. Use 'true' or 'false'.");
        }
    }
}

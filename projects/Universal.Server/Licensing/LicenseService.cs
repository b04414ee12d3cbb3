using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Daldevel.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// The server's licences: stored in, listed from and removed from the Licenses table. A key is
/// only valid once its signature is verified, and this server holds no verifier, so every key is
/// stored with Status "Invalid" and the server stays unlicensed; every licence check stays in
/// force. Trial and account licences are asked of the licence server at "Licensing:ServerUrl".
/// </summary>
[Service(typeof(ILicenseService), ServiceLifetime.Singleton)]
public class LicenseService : ILicenseService
{
    public const string InvalidFormat = "Invalid: not a licence key";
    public const string Unverified = "Invalid: the key's signature cannot be verified";

    private readonly IDatabase _database;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LicenseService> _logger;
    private License[] _licenses;

    public LicenseService(IDatabase database, IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<LicenseService> logger)
    {
        _database = database;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public bool IsLicensedFeature(Feature feature) => IsLicensed();

    public bool IsLicensed() => GetLicenseState().Licensed;

    public bool IsDeveloperLicense() => Licenses().Any(m => m.Developer && IsValid(m));

    public bool IsModuleLicensed(Module module) => IsLicensed();

    public LicenseState GetLicenseState() => new LicenseState { Licensed = Licenses().Any(IsValid) };

    public async Task<License> Add(License license, bool ignoreExisting = false)
    {
        ArgumentNullException.ThrowIfNull(license);
        license.LicenseText = license.LicenseText?.Trim();
        if (string.IsNullOrEmpty(license.LicenseText))
        {
            throw new ArgumentException("A licence key is required.", nameof(license));
        }

        var table = _database.GetTable<License>();
        var existing = (await table.GetAsync()).FirstOrDefault(m => m.Equals(license));
        if (existing != null && !ignoreExisting)
        {
            return existing;
        }

        license.Status = Validate(license.LicenseText);
        _logger.LogWarning("Licence key refused: {Status}", license.Status);
        license = await table.InsertAsync(license);
        await CacheLicenses(true);
        return license;
    }

    public async Task<IEnumerable<License>> Get()
    {
        await CacheLicenses(false);
        return Licenses();
    }

    public async Task RemoveAsync(long id)
    {
        var table = _database.GetTable<License>();
        var license = await table.GetAsync(id) ?? throw new InvalidOperationException($"Licence {id} was not found.");
        await table.DeleteAsync(license);
        await CacheLicenses(true);
    }

    public async Task<bool> CanRequestTrialLicenseAsync()
    {
        await CacheLicenses(false);
        // One trial per server, and only where a licence server is configured.
        return LicenseServer != null && !Licenses().Any(m => m.Type == PowerShellUniversal.Models.LicenseType.PowerShellUniversalTrial);
    }

    public async Task RequestTrialLicenseAsync(string email)
    {
        var key = await RequestAsync("api/v1/license/trial", new { email });
        await Add(new License { LicenseText = key, Type = PowerShellUniversal.Models.LicenseType.PowerShellUniversalTrial });
    }

    public async Task RequestAccountLicense()
    {
        var key = await RequestAsync("api/v1/license/account", new { computerName = Environment.MachineName });
        await SetupAccountLicense(key);
    }

    public async Task SetupAccountLicense(string license)
    {
        await Add(new License { LicenseText = license, Online = true });
    }

    public async Task CacheLicenses(bool force)
    {
        if (force || _licenses == null)
        {
            var licenses = (await _database.GetTable<License>().GetAsync()).ToArray();
            foreach (var license in licenses)
            {
                license.Status = Validate(license.LicenseText);
            }

            _licenses = licenses;
        }
    }

    private IEnumerable<License> Licenses()
    {
        if (_licenses == null)
        {
            CacheLicenses(false).GetAwaiter().GetResult();
        }

        return _licenses;
    }

    /// <summary>
    /// A key of the wrong shape is not a licence key; one of the right shape needs its signature
    /// verified, which no code here can do.
    /// </summary>
    private static string Validate(string licenseText)
    {
        return licenseText != null && LicenseKey.IsValidFormat(licenseText) ? Unverified : InvalidFormat;
    }

    private static bool IsValid(License license) => license.Status == nameof(UniversalLicensing.LicenseStatus.Licensed);

    private Uri LicenseServer => Uri.TryCreate(_configuration["Licensing:ServerUrl"], UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Posts the request to the licence server; anything but a key in a success answer is a refusal.
    /// </summary>
    private async Task<string> RequestAsync(string path, object body)
    {
        var server = LicenseServer ?? throw new InvalidOperationException("No licence server is configured (Licensing:ServerUrl).");
        using var client = _httpClientFactory.CreateClient();
        using var response = await client.PostAsJsonAsync(new Uri(server, path), body);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException($"The licence server refused the request ({(int)response.StatusCode}): {text}");
        }

        return text.Trim();
    }
}

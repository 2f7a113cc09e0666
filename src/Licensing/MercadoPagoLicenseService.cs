using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace Nop.Plugin.Payments.MercadoPago.Licensing;

/// <summary>
/// Checks the signed licence key offline. The key is "LSIG1.&lt;payload&gt;.&lt;signature&gt;", both
/// parts base64url: the payload is JSON with whom it is licensed to, the licensed domains and the
/// expiry date, and the signature is ECDSA P-256 with SHA-256 over "LSIG1.&lt;payload&gt;". A key
/// stays valid for a grace period after it expires.
/// </summary>
public class MercadoPagoLicenseService : IMercadoPagoLicenseService
{
    #region Fields

    private const string KEY_PREFIX = "LSIG1";
    private const int GRACE_PERIOD_DAYS = 14;

    // The public half of the licensing key pair (SubjectPublicKeyInfo); only it is held here.
    private const string PUBLIC_KEY =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEMXpaj30vsc2Ye/3qZYVyJ2YIRy1W6WS5h4jmkHWpdWp1CkoTt2dwaNOJ7liozbk0v613fIH3JDtWg2KxnHfFw==";

    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    // The last key checked and what it verified to (null when it did not), kept across requests
    // until InvalidateCache or until the stored key changes.
    private static CachedLicense _cache;

    private readonly IHostEnvironment _hostEnvironment;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public MercadoPagoLicenseService(IHostEnvironment hostEnvironment,
        IHttpContextAccessor httpContextAccessor,
        ISettingService settingService,
        IStoreService storeService)
    {
        _hostEnvironment = hostEnvironment;
        _httpContextAccessor = httpContextAccessor;
        _settingService = settingService;
        _storeService = storeService;
    }

    #endregion

    #region Methods

    public async Task<MercadoPagoLicenseStatus> GetStatusAsync()
    {
        // The licence fields are global: the controller always saves them for store 0.
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(0);
        var status = new MercadoPagoLicenseStatus
        {
            IsEnforcementEnabled = settings.LicenseEnforcementEnabled,
            IsDevelopmentHost = _hostEnvironment.IsDevelopment(),
            CurrentHost = GetRequestHost()
        };

        var license = Verify(settings.LicenseKey);
        if (license is null)
            return status;

        status.LicensedTo = license.LicensedTo;
        status.LicensedDomains = license.Domains ?? new List<string>();
        status.IsExpired = IsPastGracePeriod(license);
        status.IsInGracePeriod = !status.IsExpired && DateTime.UtcNow > license.Expires;
        status.IsValid = !status.IsExpired && Covers(license, status.CurrentHost);

        return status;
    }

    public async Task<bool> IsStoreLicensedAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(0);
        var license = Verify(settings.LicenseKey);

        return license is not null && !IsPastGracePeriod(license) && Covers(license, await GetStoreHostAsync(storeId));
    }

    public async Task<bool> IsStoreClearlyUnlicensedAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(0);

        return settings.LicenseEnforcementEnabled
            && !_hostEnvironment.IsDevelopment()
            && !await IsStoreLicensedAsync(storeId);
    }

    public Task<bool> IsProductionLockedAsync(int storeId) => IsStoreClearlyUnlicensedAsync(storeId);

    public void InvalidateCache() => _cache = null;

    #endregion

    #region Utilities

    /// <summary>
    /// The licence a key holds when its signature holds; null for a missing, malformed or wrongly
    /// signed key.
    /// </summary>
    private static LicensePayload Verify(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return null;

        var cached = _cache;
        if (cached is not null && cached.Key == licenseKey)
            return cached.License;

        LicensePayload license = null;
        try
        {
            var parts = licenseKey.Split('.');
            if (parts.Length == 3 && parts[0] == KEY_PREFIX)
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PUBLIC_KEY), out _);
                var signedText = Encoding.ASCII.GetBytes($"{KEY_PREFIX}.{parts[1]}");
                if (ecdsa.VerifyData(signedText, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256))
                    license = JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeFromChars(parts[1]), _jsonOptions);
            }
        }
        catch (Exception)
        {
            // A malformed key is simply not valid.
        }

        _cache = new CachedLicense(licenseKey, license);
        return license;
    }

    private static bool IsPastGracePeriod(LicensePayload license) =>
        DateTime.UtcNow > license.Expires.AddDays(GRACE_PERIOD_DAYS);

    private static bool Covers(LicensePayload license, string host) =>
        !string.IsNullOrEmpty(host)
        && (license.Domains ?? new List<string>()).Any(domain => string.Equals(domain, host, StringComparison.OrdinalIgnoreCase));

    private string GetRequestHost() => _httpContextAccessor.HttpContext?.Request.Host.Host;

    /// <summary>
    /// The host of the store's URL, or the current request's host when the store has none.
    /// </summary>
    private async Task<string> GetStoreHostAsync(int storeId)
    {
        var store = await _storeService.GetStoreByIdAsync(storeId);
        return Uri.TryCreate(store?.Url, UriKind.Absolute, out var storeUri) ? storeUri.Host : GetRequestHost();
    }

    #endregion

    #region Nested

    private sealed class LicensePayload
    {
        public string LicensedTo { get; set; }
        public List<string> Domains { get; set; }
        public DateTime Expires { get; set; }
    }

    private sealed record CachedLicense(string Key, LicensePayload License);

    #endregion
}

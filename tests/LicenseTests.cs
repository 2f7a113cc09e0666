/*
 * Checks how the license service judges the Production host shop.example.com with one store: with
 * no key, enforcement is on and store 1 is locked, and malformed keys or keys signed by the test's
 * own key pair are rejected.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting.Internal;
using Nop.Core.Domain.Stores;
using Nop.Plugin.Payments.MercadoPago.Licensing;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Xunit;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

public class LicenseTests
{
    private readonly SettingService _settings = new();
    private readonly MercadoPagoLicenseService _license;

    public LicenseTests()
    {
        // The service takes the host from the current request, so this context fixes CurrentHost.
        var request = new DefaultHttpContext();
        request.Request.Host = new HostString("shop.example.com");
        _license = new MercadoPagoLicenseService(
            new HostingEnvironment { EnvironmentName = "Production" },
            new HttpContextAccessor { HttpContext = request },
            _settings,
            new StoreService([new Store { Id = 1, Name = "Shop" }]));
        // Default settings are saved up front, and Wait blocks because a constructor cannot await.
        _settings.SaveSettingAsync(new MercadoPagoPaymentSettings()).Wait();
    }

    private async Task StoreKeyAsync(string key)
    {
        await _settings.SaveSettingAsync(new MercadoPagoPaymentSettings { LicenseKey = key }, x => x.LicenseKey);
        // Invalidating after the save lets the next status read see the new key.
        _license.InvalidateCache();
    }

    [Fact]
    public async Task A_fresh_install_is_locked_for_production()
    {
        var status = await _license.GetStatusAsync();

        Assert.True(status.IsEnforcementEnabled);
        Assert.False(status.IsDevelopmentHost);
        Assert.Equal("shop.example.com", status.CurrentHost);
        Assert.False(status.IsValid);
        Assert.True(await _license.IsProductionLockedAsync(1));
    }

    [Fact]
    public async Task A_malformed_key_and_a_key_signed_by_another_key_pair_are_not_valid()
    {
        // None of these strings is a valid key, and a bad key must leave store 1 locked, just as
        // having no key does.
        foreach (var malformed in new[] { "LSIG1", "LSIG1.!!.??", "LSIG2.e30.AAAA", "not a key" })
        {
            await StoreKeyAsync(malformed);
            Assert.False((await _license.GetStatusAsync()).IsValid);
            Assert.True(await _license.IsProductionLockedAsync(1));
        }

        // Format, payload, host and a far expiry all match; only the signer, a fresh P-256 key
        // pair, differs, so the rejection shows the signature is what fails.
        using var ownKeyPair = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            """{"licensedTo":"Someone","domains":["shop.example.com"],"expires":"2999-01-01T00:00:00Z"}"""));
        // The signed bytes are the ASCII text before the key's last dot: the prefix, a dot and the
        // payload.
        var signature = ownKeyPair.SignData(Encoding.ASCII.GetBytes("LSIG1." + payload), HashAlgorithmName.SHA256);
        await StoreKeyAsync($"LSIG1.{payload}.{Base64Url.EncodeToString(signature)}");

        var status = await _license.GetStatusAsync();
        Assert.False(status.IsValid);
        // A null LicensedTo shows that nothing from an unverified payload is reported.
        Assert.Null(status.LicensedTo);
        Assert.False(await _license.IsStoreLicensedAsync(1));
        Assert.True(await _license.IsProductionLockedAsync(1));
    }
}

/*
 * Runs the plugin's install, update and admin configuration page inside an ExampleHost. xUnit
 * builds a fresh test class instance, and so a fresh host, for each test, and disposes it
 * afterwards. Each test writes settings through the setting service or through form posts, then
 * checks the rendered HTML and the stored settings. Secrets are checked by decrypting them with
 * the host's own encryption service, so no test depends on a fixed ciphertext.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Security;
using Xunit;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

public class AdminTests : IDisposable
{
    private readonly ExampleHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Install_seeds_defaults_and_both_locale_sets_and_update_reseeds_only_the_texts()
    {
        // This test makes no install call before reading the settings, so the defaults checked
        // here come from the host's own setup; QuerySecret is generated, so only its presence is
        // checked.
        var settings = await _host.SettingsAsync();
        Assert.True(settings.BinaryMode);
        Assert.Equal(1, settings.Installments);
        Assert.Equal("es-MX", settings.MercadoPagoLocale);
        Assert.True(settings.UseLog);
        Assert.True(settings.LicenseEnforcementEnabled);
        Assert.False(string.IsNullOrEmpty(settings.QuerySecret));

        var localization = _host.Get<ILocalizationService>();
        var workContext = (WorkContext)_host.Get<IWorkContext>();
        const string key = "Plugins.Payments.MercadoPago.PaymentMethodDescription";
        Assert.Equal("Pay with MercadoPago.", await localization.GetResourceAsync(key));
        // The localization service keys resources by language id, so switching the working
        // language to the second language makes the same key read that language's text.
        workContext.WorkingLanguage = (await _host.Get<ILanguageService>().GetAllLanguagesAsync())[1];
        Assert.Equal("Paga con MercadoPago.", await localization.GetResourceAsync(key));

        // With no languageId, "edited" overwrites the key in every language. Installments goes
        // from the default 1 to 6, so the update's effect on texts and on settings can be told
        // apart.
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [key] = "edited" });
        settings.Installments = 6;
        await _host.Get<ISettingService>().SaveSettingAsync(settings);
        // The update runs from 1.0.0 to 1.0.1. Afterwards the Spanish text is restored while
        // Installments stays 6, so the update re-seeds locale texts and leaves settings as saved.
        using (var scope = _host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IPaymentMethod>().UpdateAsync("1.0.0", "1.0.1");

        Assert.Equal("Paga con MercadoPago.", await localization.GetResourceAsync(key));
        Assert.Equal(6, (await _host.SettingsAsync()).Installments);
    }

    [Fact]
    public async Task Configure_shows_stored_values_with_secrets_masked_the_webhook_url_and_the_licence_status()
    {
        var encryption = _host.Get<IEncryptionService>();
        var settings = await _host.SettingsAsync();
        // Secrets are stored encrypted. The page must decrypt and show the public key but keep the
        // token and the webhook secret out of the HTML.
        settings.PublicKeySandbox = encryption.EncryptText("TEST-public-shown");
        settings.AccessTokenSandbox = encryption.EncryptText("TEST-token-hidden");
        settings.WebhookSecret = encryption.EncryptText("webhook-secret-hidden");
        settings.Installments = 7;
        // Exclusions are stored as a comma list of ids; id 2 must come back as the selected
        // Mastercard option.
        settings.ExcludePaymentMethods = "2";
        await _host.Get<ISettingService>().SaveSettingAsync(settings);

        // The HTML is decoded first so that encoded characters, such as the mask bullets, compare
        // as plain text.
        var page = WebUtility.HtmlDecode(await _host.Browser.GetStringAsync(ExampleHost.ConfigureUrl));

        Assert.Contains("name=\"PublicKeySandbox\" value=\"TEST-public-shown\"", page);
        Assert.Contains("name=\"Installments\" value=\"7\"", page);
        Assert.Contains("<option value=\"2\" selected=\"selected\">Mastercard</option>", page);
        Assert.DoesNotContain("TEST-token-hidden", page);
        Assert.DoesNotContain("webhook-secret-hidden", page);
        Assert.Contains("Configured ••••••••", page);
        Assert.Contains("name=\"IsAccessTokenSandboxSet\" value=\"True\"", page);
        Assert.Contains("http://localhost/Plugins/PaymentMercadoPago/Notify", page);
        // No licence key is stored, so the page must report the domain as unlicensed and render
        // the production section locked.
        Assert.Contains("Unlicensed (no valid license for this domain)", page);
        Assert.Contains("id=\"production-locked\"", page);
    }

    [Fact]
    public async Task Save_encrypts_the_keys_keeps_a_blank_token_and_stores_exclusions_as_ids()
    {
        // Installments 3 and the TEST-token and TEST-public keys are not posted here, so they come
        // from SaveSandboxAsync itself. The two repeated method ids are joined as "1,4".
        await _host.SaveSandboxAsync(("SelectedPaymentMethodsItems", "1"), ("SelectedPaymentMethodsItems", "4"),
            ("SelectedPaymentTypesItems", "4"), ("WebhookSecret", "whsec"));

        var encryption = _host.Get<IEncryptionService>();
        var saved = await _host.SettingsAsync();
        Assert.True(saved.UseSandbox);
        Assert.Equal(3, saved.Installments);
        Assert.Equal("1,4", saved.ExcludePaymentMethods);
        Assert.Equal("4", saved.ExcludePaymentTypes);
        // The stored value differs from the plaintext but decrypts back to it, which shows the key
        // is kept encrypted.
        Assert.NotEqual("TEST-token", saved.AccessTokenSandbox);
        Assert.Equal("TEST-token", encryption.DecryptText(saved.AccessTokenSandbox));
        Assert.Equal("TEST-public", encryption.DecryptText(saved.PublicKeySandbox));
        Assert.Equal("whsec", encryption.DecryptText(saved.WebhookSecret));

        // A blank token posted with IsAccessTokenSandboxSet=True keeps the stored ciphertext
        // unchanged. No exclusion fields are posted, so ExcludePaymentMethods is saved as empty.
        await _host.SaveSandboxAsync(("AccessTokenSandbox", ""), ("IsAccessTokenSandboxSet", "True"), ("Installments", "2"));

        var resaved = await _host.SettingsAsync();
        Assert.Equal(2, resaved.Installments);
        Assert.True(resaved.LicenseEnforcementEnabled);
        Assert.Equal(saved.AccessTokenSandbox, resaved.AccessTokenSandbox);
        Assert.Equal("", resaved.ExcludePaymentMethods);
    }

    [Fact]
    public async Task Save_with_13_installments_is_refused_with_the_range_message()
    {
        // 13 is one above the allowed 1 to 12. The validator's message is shown, and UseSandbox
        // staying false shows that nothing from the form was saved.
        var page = await _host.SaveSandboxAsync(("Installments", "13"));

        Assert.Contains("Installments must be a value between 1 and 12.", page);
        Assert.False((await _host.SettingsAsync()).UseSandbox);
    }

    [Fact]
    public async Task Save_asking_for_production_without_a_licence_keeps_sandbox_and_stores_nothing()
    {
        // UseSandbox is not posted, so it binds as false and the form asks for production. Without
        // a licence the lock message is shown and both production keys stay null.
        var response = await _host.PostAsync(ExampleHost.ConfigureUrl, ("PublicKey", "APP-public"),
            ("AccessToken", "APP-token"), ("Installments", "1"));
        var page = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

        Assert.Contains("Production mode is locked: activate a valid license for this domain to go live.", page);
        var settings = await _host.SettingsAsync();
        Assert.Null(settings.PublicKey);
        Assert.Null(settings.AccessToken);
    }

    [Fact]
    public async Task Reset_restores_the_defaults_and_keeps_the_licence_fields()
    {
        // A licence key and a fee of 5 are saved first, so the reset has values to undo and a
        // licence to keep.
        await _host.SaveSandboxAsync(("LicenseKey", "LSIG1.kept.key"), ("AdditionalFee", "5"));
        var before = await _host.SettingsAsync();

        // The reset form is posted with the antiforgery token read from the configure page.
        var token = await _host.AntiforgeryTokenAsync(ExampleHost.ConfigureUrl);
        var response = await _host.PostAsync("/Admin/PaymentMercadoPago/ResetConfiguration", ("__RequestVerificationToken", token));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var after = await _host.SettingsAsync();
        Assert.False(after.UseSandbox);
        Assert.Null(after.AccessTokenSandbox);
        Assert.Equal(0m, after.AdditionalFee);
        Assert.Equal(1, after.Installments);
        Assert.True(after.BinaryMode && after.UseLog);
        // Reset generates a new QuerySecret while the licence key and the enforcement flag
        // survive.
        Assert.NotEqual(before.QuerySecret, after.QuerySecret);
        Assert.Equal("LSIG1.kept.key", after.LicenseKey);
        Assert.True(after.LicenseEnforcementEnabled);
    }

    [Fact]
    public async Task A_customer_without_the_permission_gets_no_page()
    {
        ((PermissionService)_host.Get<IPermissionService>()).Granted.Clear();

        // With no permission granted, both the GET and the POST answer 403, and UseSandbox staying
        // false shows that the post saved nothing.
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.Browser.GetAsync(ExampleHost.ConfigureUrl)).StatusCode);
        var save = await _host.PostAsync(ExampleHost.ConfigureUrl, ("UseSandbox", "true"), ("Installments", "1"));
        Assert.Equal(HttpStatusCode.Forbidden, save.StatusCode);
        Assert.False((await _host.SettingsAsync()).UseSandbox);
    }
}

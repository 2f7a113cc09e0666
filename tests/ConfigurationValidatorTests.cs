/*
 * Checks the MercadoPago configuration validator against real localized messages, comparing the
 * exact error texts it returns for sample models with a validator built over a localization
 * service seeded by the payment processor's install.
 */
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Plugin.Payments.MercadoPago;
using Nop.Plugin.Payments.MercadoPago.Models;
using Nop.Plugin.Payments.MercadoPago.Validators;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

public class ConfigurationValidatorTests
{
    /// <summary>
    /// Installing the processor fills the localization service with texts, and the validator is
    /// built on that same instance afterwards, so the English messages asserted below exist for
    /// language 1.
    /// </summary>
    private static async Task<ConfigurationValidator> ValidatorWithSeededTextsAsync()
    {
        var english = new Language { Id = 1, UniqueSeoCode = "en" };
        var languages = new LanguageService([english]);
        var localization = new LocalizationService(new WorkContext(new Customer { Id = 1 }, english), languages);
        await new MercadoPagoPaymentProcessor(new SettingService(), null, localization, null, null, null, languages, null, null)
            .InstallAsync();
        return new ConfigurationValidator(localization);
    }

    /// <summary>
    /// Messages come back in the validator's order, so Assert.Equal also checks the order of
    /// errors.
    /// </summary>
    private static string[] Errors(ConfigurationValidator validator, ConfigurationModel model) =>
        validator.Validate(model).Errors.Select(e => e.ErrorMessage).ToArray();

    [Fact]
    public async Task Installments_run_from_1_to_12()
    {
        var validator = await ValidatorWithSeededTextsAsync();
        // Sandbox keys are filled so that the installments rule is the only one that can fail.
        var sandbox = new ConfigurationModel { UseSandbox = true, AccessTokenSandbox = "t", PublicKeySandbox = "p" };

        sandbox.Installments = 13;
        Assert.Equal(["Installments must be a value between 1 and 12."], Errors(validator, sandbox));
        // 0 is below the range and gives one message; 12 is the top bound and passes.
        sandbox.Installments = 0;
        Assert.Single(Errors(validator, sandbox));
        sandbox.Installments = 12;
        Assert.Empty(Errors(validator, sandbox));
    }

    [Fact]
    public async Task Keys_are_required_for_the_chosen_environment_and_a_stored_token_counts()
    {
        var validator = await ValidatorWithSeededTextsAsync();

        // UseSandbox is false by default, so the production keys are required, and the access
        // token error precedes the public key error.
        Assert.Equal(
            ["The production Access Token is required when sandbox mode is disabled.",
             "The production Public Key is required when sandbox mode is disabled."],
            Errors(validator, new ConfigurationModel { Installments = 1 }));
        // IsAccessTokenSet stands for a token already stored, so no AccessToken text is needed.
        Assert.Empty(Errors(validator, new ConfigurationModel { Installments = 1, IsAccessTokenSet = true, PublicKey = "p" }));

        // Production keys do not satisfy sandbox mode; each environment needs its own pair.
        Assert.Equal(
            ["The sandbox Access Token is required when sandbox mode is enabled.",
             "The sandbox Public Key is required when sandbox mode is enabled."],
            Errors(validator, new ConfigurationModel { Installments = 1, UseSandbox = true, AccessToken = "t", PublicKey = "p" }));
        Assert.Empty(Errors(validator, new ConfigurationModel { Installments = 1, UseSandbox = true, IsAccessTokenSandboxSet = true, PublicKeySandbox = "p" }));
    }
}

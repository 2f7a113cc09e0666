/*
 * Validates the MercadoPago configuration form. Installments must be between 1 and 12, and only
 * the credentials of the active mode, live or sandbox, are required.
 */
using FluentValidation;
using Nop.Plugin.Payments.MercadoPago.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Payments.MercadoPago.Validators;

public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.Installments)
            .InclusiveBetween(1, 12)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Fields.Installments.Range"));

        // An empty live access token is accepted when one is already stored (IsAccessTokenSet), so
        // the secret need not be re-entered on each save.
        RuleFor(model => model.AccessToken)
            .NotEmpty()
            .When(model => !model.UseSandbox && !model.IsAccessTokenSet)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Fields.AccessToken.Required"));

        // Public keys have no stored-value exemption, so the live key must be present in every
        // live-mode save.
        RuleFor(model => model.PublicKey)
            .NotEmpty()
            .When(model => !model.UseSandbox)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Fields.PublicKey.Required"));

        // Same rule as the live token: required in sandbox mode only when none is stored yet.
        RuleFor(model => model.AccessTokenSandbox)
            .NotEmpty()
            .When(model => model.UseSandbox && !model.IsAccessTokenSandboxSet)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Fields.AccessTokenSandbox.Required"));

        RuleFor(model => model.PublicKeySandbox)
            .NotEmpty()
            .When(model => model.UseSandbox)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Fields.PublicKeySandbox.Required"));
    }
}

/*
 * Registers a redirection payment method for the nopCommerce platform, backed by MercadoPago.
 * InstallAsync saves default settings and then seeds English and Spanish locale resources;
 * UpdateAsync only re-seeds the locales. At checkout, HidePaymentMethodAsync reads the current
 * store's settings and, only when sandbox is off, asks the license service whether to hide the
 * method, while GetAdditionalHandlingFeeAsync turns the same store-scoped settings into a fee.
 * ProcessPaymentAsync leaves each new order Pending, and PostProcessPaymentAsync then redirects
 * the browser to the plugin's Pay route with a query the MercadoPago service builds from the
 * order. Capture, refund, void and recurring operations all return error results, matching the
 * capability properties at the end of the class.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.MercadoPago.Components;
using Nop.Plugin.Payments.MercadoPago.Licensing;
using Nop.Plugin.Payments.MercadoPago.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Plugin.Payments.MercadoPago;

/// <summary>
/// Implements IPaymentMethod on top of BasePlugin, so the platform's checkout and admin call these
/// members and read the capability properties at the end. Those properties declare a Redirection
/// method with no capture, refund, void or recurring support, and the matching methods here return
/// error results instead of throwing.
/// </summary>
public class MercadoPagoPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    /// <summary>
    /// All nine dependencies are injected and kept read-only. _settingService both writes the
    /// install-time defaults and loads the per-store settings at checkout.
    /// </summary>
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Read only in PostProcessPaymentAsync, which needs a live HttpContext to issue the redirect.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreContext _storeContext;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    /// <summary>
    /// Used only to find the Spanish language that receives the second set of locale texts.
    /// </summary>
    private readonly ILanguageService _languageService;
    /// <summary>
    /// Builds the query string that PostProcessPaymentAsync appends to the Pay URL.
    /// </summary>
    private readonly IMercadoPagoService _mercadoPagoService;
    /// <summary>
    /// Consulted only by HidePaymentMethodAsync, and only when the store's settings have sandbox
    /// mode off.
    /// </summary>
    private readonly IMercadoPagoLicenseService _licenseService;

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the dependencies. There are no null checks, so a null dependency surfaces as a
    /// NullReferenceException at its first use rather than here.
    /// </summary>
    public MercadoPagoPaymentProcessor(
        ISettingService settingService,
        IWebHelper webHelper,
        ILocalizationService localizationService,
        IHttpContextAccessor httpContextAccessor,
        IStoreContext storeContext,
        IOrderTotalCalculationService orderTotalCalculationService,
        ILanguageService languageService,
        IMercadoPagoService mercadoPagoService,
        IMercadoPagoLicenseService licenseService)
    {
        _settingService = settingService;
        _webHelper = webHelper;
        _localizationService = localizationService;
        _httpContextAccessor = httpContextAccessor;
        _storeContext = storeContext;
        _orderTotalCalculationService = orderTotalCalculationService;
        _languageService = languageService;
        _mercadoPagoService = mercadoPagoService;
        _licenseService = licenseService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Saves the settings object without a store id, then seeds locales, then runs the base
    /// install. Settings that are not listed in the initializer keep whatever defaults
    /// MercadoPagoPaymentSettings itself declares.
    /// </summary>
    public override async Task InstallAsync()
    {
        // Installments = 1 is the low end of the 1 to 12 range that the locale texts describe. The
        // QuerySecret is 32 random bytes in Base64: 32 bytes make 10 full groups of 3 plus 2
        // leftover bytes, so there are 11 output groups of 4 characters, 44 characters ending in
        // one '='.
        await _settingService.SaveSettingAsync(new MercadoPagoPaymentSettings
        {
            BinaryMode = true,
            Installments = 1,
            AdditionalFee = decimal.Zero,
            MercadoPagoLocale = "es-MX",
            UseLog = true,
            // Crypto-random secret generated at install.
            QuerySecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
            // License enforcement is on by default.
            LicenseEnforcementEnabled = true
        });

        // Runs after the settings are saved. If either await throws, the awaits that follow are
        // not reached, so base.InstallAsync only runs once settings and locales are both stored.
        await SeedLocalesAsync();

        // Called last, after the plugin's own data is in place.
        await base.InstallAsync();
    }

    /// <summary>
    /// Re-seeds the locale resources on update, so keys in SeedLocalesAsync that are not yet stored
    /// get added and existing keys get refreshed. Settings are not re-saved, so the stored
    /// QuerySecret, credentials and behavior options carry over across an update.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Must come before base.UpdateAsync. An exception here stops the update before the base
        // step.
        await SeedLocalesAsync();

        // Called after the locale refresh, mirroring the order in InstallAsync.
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    /// <summary>
    /// Seeds the plugin's locale resources with AddOrUpdateLocaleResourceAsync: English texts first,
    /// then Spanish texts for the Spanish language when one is installed. Re-running it refreshes
    /// the locales. Shared by InstallAsync and UpdateAsync.
    /// </summary>
    private async Task SeedLocalesAsync()
    {
        // This call passes no language id, while the Spanish call below passes one. The two
        // dictionaries carry the same key set, so a new key should be added to both with its
        // translation. The {0} and {1} placeholders in the OrderNote texts are format slots and
        // must be kept in both languages.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Plugins.Payments.MercadoPago.Fields.RedirectionTip"] =
                "With this method you can pay at <strong>OXXO</strong> stores, make deposits or bank transfers. <br/>You will be redirected to Mercado Pago to complete your order.",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFee"] = "Additional fee",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFee.hint"] = "Enter additional fee to charge your customers.",
            ["Plugins.Payments.MercadoPago.Fields.UseSandbox"] = "Use sandbox",
            ["Plugins.Payments.MercadoPago.Fields.UseSandbox.hint"] = "Use sandbox (testing) mode.",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFeePercentage"] = "Additional fee. Use percentage",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFeePercentage.hint"] = "Determines whether to apply a percentage additional fee to the order total. If not enabled, a fixed value is used.",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken"] = "Access Token (production)",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken.hint"] = "Access Token obtained from the MercadoPago developer dashboard.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey"] = "Public Key (production)",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey.hint"] = "Public Key obtained from the MercadoPago developer dashboard.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKeySandbox"] = "Public Key (sandbox)",
            ["Plugins.Payments.MercadoPago.Fields.AccessTokenSandbox"] = "Access Token (sandbox)",
            ["Plugins.Payments.MercadoPago.Fields.UseLog"] = "Use log",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentMethods"] = "Excluded payment methods",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentMethods.hint"] = "Excludes credit or debit card brands such as Visa, Mastercard or American Express, among others.",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentTypes"] = "Excluded payment types",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentTypes.hint"] = "Excludes unwanted payment types such as cash, credit cards or debit cards.",
            ["Plugins.Payments.MercadoPago.Fields.Installments"] = "Installments",
            ["Plugins.Payments.MercadoPago.Fields.Installments.hint"] = "Maximum number of installments to offer (1 to 12). The installments actually available depend on your MercadoPago account.",
            ["Plugins.Payments.MercadoPago.Fields.Installments.Range"] = "Installments must be a value between 1 and 12.",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken.Required"] = "The production Access Token is required when sandbox mode is disabled.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey.Required"] = "The production Public Key is required when sandbox mode is disabled.",
            ["Plugins.Payments.MercadoPago.Fields.AccessTokenSandbox.Required"] = "The sandbox Access Token is required when sandbox mode is enabled.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKeySandbox.Required"] = "The sandbox Public Key is required when sandbox mode is enabled.",
            ["Plugins.Payments.MercadoPago.Fields.BinaryMode"] = "Binary mode",
            ["Plugins.Payments.MercadoPago.Fields.BinaryMode.hint"] = "Only allows approved or rejected transactions.",
            ["Plugins.Payments.MercadoPago.Fields.ScriptMercadoPagoLocale"] = "MercadoPago locale",
            ["Plugins.Payments.MercadoPago.Fields.ScriptMercadoPagoLocale.hint"] = "Country/locale identifier passed to the MercadoPago JS SDK (Mexico: es-MX).",
            ["Plugins.Payments.MercadoPago.Fields.WebhookSecret"] = "Webhook secret key",
            ["Plugins.Payments.MercadoPago.Fields.WebhookSecret.hint"] = "Notifications (Webhooks) signing key obtained from 'Your integrations' in the MercadoPago dashboard. Used to validate the x-signature header.",
            ["Plugins.Payments.MercadoPago.Fields.WebhookUrl"] = "Webhook URL",
            ["Plugins.Payments.MercadoPago.Fields.WebhookUrl.hint"] = "The notifications URL of this store. Copy it into the MercadoPago dashboard so payment status changes are received automatically.",
            ["Plugins.Payments.MercadoPago.Fields.Error"] = "An error occurred while processing the payment. Please try again or contact the site administrator.",
            ["Plugins.Payments.MercadoPago.PaymentMethodDescription"] = "Pay with MercadoPago.",
            ["Plugins.Payments.MercadoPago.Pay.MyAccountOrders"] = "My account - Orders",
            ["Plugins.Payments.MercadoPago.Pay.OrderInformation"] = "Order information",
            ["Plugins.Payments.MercadoPago.Pay.OrderId"] = "Order Id",
            ["Plugins.Payments.MercadoPago.Pay.OrderTotal"] = "Order total",
            ["Plugins.Payments.MercadoPago.Failure.Message"] = "Payment was not completed. You can try again from the order details.",
            ["Plugins.Payments.MercadoPago.Pending.Message"] = "Your payment is pending confirmation.",
            ["Plugins.Payments.MercadoPago.Configure.Title.Sandbox"] = "Sandbox mode (testing)",
            ["Plugins.Payments.MercadoPago.Configure.Title.Production"] = "Production mode (live)",
            ["Plugins.Payments.MercadoPago.Configure.Banner.Sandbox"] = "No real charges are made. Payments are simulated with test credentials and test cards.",
            ["Plugins.Payments.MercadoPago.Configure.Banner.Production"] = "Real charges are processed. Make sure your production credentials are correct.",
            ["Plugins.Payments.MercadoPago.Configure.DevelopersLink"] = "Open MercadoPago Developers",
            ["Plugins.Payments.MercadoPago.Configure.Section.Credentials"] = "Credentials and environment",
            ["Plugins.Payments.MercadoPago.Configure.Section.Credentials.Hint"] = "Choose the environment and paste the API keys that match it. Sandbox keys never charge real money; production keys do.",
            ["Plugins.Payments.MercadoPago.Configure.Subsection.SandboxCredentials"] = "Sandbox credentials (testing)",
            ["Plugins.Payments.MercadoPago.Configure.Subsection.ProductionCredentials"] = "Production credentials (live)",
            ["Plugins.Payments.MercadoPago.Configure.Section.Behavior"] = "Payment behavior",
            ["Plugins.Payments.MercadoPago.Configure.Section.Behavior.Hint"] = "Fine-tune how the charge is processed: installments, binary mode and additional fees.",
            ["Plugins.Payments.MercadoPago.Configure.Section.Checkout"] = "Checkout and exclusions",
            ["Plugins.Payments.MercadoPago.Configure.Section.Diagnostics"] = "Diagnostics",
            ["Plugins.Payments.MercadoPago.Configure.Section.Webhook"] = "Webhook and notifications",
            ["Plugins.Payments.MercadoPago.Configure.Section.Webhook.Hint"] = "MercadoPago notifies this store of payment status changes through a webhook. Register the URL below and paste the signing secret.",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.Copy"] = "Copy",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.Copied"] = "Copied",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.PasteNote"] = "In the MercadoPago dashboard, go to 'Your integrations' > Webhooks/Notifications and paste this URL. Then copy the generated signing secret into the field below.",
            ["Plugins.Payments.MercadoPago.Configure.Secret.Configured"] = "Configured",
            ["Plugins.Payments.MercadoPago.Configure.Secret.LeaveBlank"] = "Leave blank to keep the current value. Enter a new value only to replace it.",
            ["Plugins.Payments.MercadoPago.Configure.Section.Help"] = "Help and getting started",
            ["Plugins.Payments.MercadoPago.Configure.Help.QuickStart"] = "Get started in 4 steps",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step1"] = "Create or sign in to your MercadoPago account and open Developers > Your integrations to get your Access Token and Public Key.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step2"] = "Pick the environment above (Sandbox for testing, Production for live) and paste the matching credentials.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step3"] = "Register the webhook URL in MercadoPago and paste the signing secret in the Webhook section.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step4"] = "Save, then enable MercadoPago as a payment method and run a test order. Switch to Production when everything works.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards"] = "Test cards",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Brand"] = "Brand",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Number"] = "Number",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Expiry"] = "Expiry",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Cvv"] = "CVV",
            ["Plugins.Payments.MercadoPago.Configure.TestCardsTip"] = "Use them like international card brands, entering one of the following prefixes in the cardholderName field of the MercadoPago modal:",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Apro"] = "APRO: Approved payment.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Cont"] = "CONT: Pending payment.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Call"] = "CALL: Rejected, call to authorize.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Fund"] = "FUND: Rejected for insufficient funds.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Secu"] = "SECU: Rejected for invalid security code.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Expi"] = "EXPI: Rejected for expiration date.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Form"] = "FORM: Rejected for a form error.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Othe"] = "OTHE: General rejection.",
            ["Plugins.Payments.MercadoPago.OrderNote.Pending"] = "Order pending payment (Pending). PaymentId: {0}",
            ["Plugins.Payments.MercadoPago.OrderNote.Completed"] = "Order completed successfully (MercadoPago).",
            ["Plugins.Payments.MercadoPago.OrderNote.CannotMarkAsPaid"] = "[WARNING-SUCCESS] The order could not be marked as paid. PaymentId: {0} - {1}",
            ["Plugins.Payments.MercadoPago.OrderNote.SuccessWarning"] = "[WARNING-SUCCESS] PaymentId: {0} - status: {1}",
            ["Plugins.Payments.MercadoPago.Error.SettingsNotLoaded"] = "The MercadoPago plugin configuration values could not be loaded.",
            ["Plugins.Payments.MercadoPago.Error.QuerySecretMissing"] = "The MercadoPago query secret is not configured.",
            ["Plugins.Payments.MercadoPago.Error.OrderInvalid"] = "The order information is null, deleted or already paid.",
            ["Plugins.Payments.MercadoPago.Error.OrderNotOwned"] = "The order does not belong to the current customer.",
            ["Plugins.Payments.MercadoPago.Configure.Section.License"] = "License",
            ["Plugins.Payments.MercadoPago.Configure.Section.License.Hint"] = "Trial mode: only Sandbox is available. Production mode unlocks when you activate a valid license for this domain. While enforcement is off (the default) the method is fully available in any mode. In-progress payments are never interrupted.",
            ["Plugins.Payments.MercadoPago.Fields.LicenseEnforcementEnabled"] = "Enable license enforcement",
            ["Plugins.Payments.MercadoPago.Fields.LicenseEnforcementEnabled.hint"] = "When enabled, the payment method is only offered on the domain(s) covered by a valid license. Leave off to keep the method always available.",
            ["Plugins.Payments.MercadoPago.Fields.LicenseKey"] = "License key",
            ["Plugins.Payments.MercadoPago.Fields.LicenseKey.hint"] = "Paste the signed license key you received at purchase (it starts with LSIG1). The key is verified offline; it is not a secret.",
            ["Plugins.Payments.MercadoPago.License.StatusLabel"] = "License status",
            ["Plugins.Payments.MercadoPago.License.CurrentHost"] = "Current host",
            ["Plugins.Payments.MercadoPago.License.LicensedDomains"] = "Licensed domains",
            ["Plugins.Payments.MercadoPago.License.LicensedTo"] = "Licensed to",
            ["Plugins.Payments.MercadoPago.License.Status.Valid"] = "Valid",
            ["Plugins.Payments.MercadoPago.License.Status.Grace"] = "Valid (grace period - renew soon)",
            ["Plugins.Payments.MercadoPago.License.Status.Expired"] = "Expired",
            ["Plugins.Payments.MercadoPago.License.Status.Unlicensed"] = "Unlicensed (no valid license for this domain)",
            ["Plugins.Payments.MercadoPago.License.Status.EnforcementOff"] = "Enforcement off (method always available)",
            ["Plugins.Payments.MercadoPago.License.Status.Development"] = "Development host (enforcement bypassed)",
            ["Plugins.Payments.MercadoPago.License.Trial.SandboxOnly"] = "Trial mode: only Sandbox is available. Production mode unlocks when you activate a valid license for this domain. Paste a valid license key below to go live.",
            ["Plugins.Payments.MercadoPago.License.Trial.BuyCallout"] = "Production mode available after purchase.",
            ["Plugins.Payments.MercadoPago.License.ProductionLocked.Error"] = "Production mode is locked: activate a valid license for this domain to go live. Sandbox mode has been kept enabled.",
            ["Plugins.Payments.MercadoPago.ResetConfiguration"] = "Reset configuration",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Hint"] = "Clears the plugin settings (credentials, webhook secret and behavior) and restores the default configuration. Your translations are kept and no data is deleted. You will need to paste your API keys and webhook secret again.",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Confirm"] = "This resets the configuration to its defaults and clears the saved credentials and webhook secret (you will need to enter them again). Your translations are kept. Continue?",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Success"] = "The configuration has been reset to its defaults."
        });

        // Takes the first language whose UniqueSeoCode is "mx" or "es", in the order
        // GetAllLanguagesAsync returns them. If a store has both, for example "es" listed before
        // "mx", only the first one found gets the Spanish texts.
        var language = (await _languageService.GetAllLanguagesAsync())
            .FirstOrDefault(l => l.UniqueSeoCode == "mx" || l.UniqueSeoCode == "es");

        // Handles both "no Spanish language installed" and "language with Id 0". When language is
        // null, language?.Id is null, ?? turns it into 0, and the method returns with only the
        // first dictionary seeded. Past this guard, language is known to be non-null for the
        // language.Id argument below.
        if ((language?.Id ?? 0) == 0)
            return;

        // Same keys as the first dictionary, scoped to the one Spanish language found above
        // through the language.Id argument at the end of the call.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Plugins.Payments.MercadoPago.Fields.RedirectionTip"] =
                "Por este medio puedes pagar en tiendas <strong>OXXO</strong>, hacer depósitos o transferencias bancarias. <br/>Serás redireccionado a Mercado Pago para finalizar el pedido.",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFee"] = "Cargo adicional",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFee.hint"] = "Cargo adicional que se aplicará a tus clientes.",
            ["Plugins.Payments.MercadoPago.Fields.UseSandbox"] = "Utilizar sandbox",
            ["Plugins.Payments.MercadoPago.Fields.UseSandbox.hint"] = "Utilizar modo sandbox (pruebas).",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFeePercentage"] = "Cargo adicional. Usar porcentaje",
            ["Plugins.Payments.MercadoPago.Fields.AdditionalFeePercentage.hint"] = "Determina si el cargo adicional se aplica como porcentaje del total de la orden. Si no se activa, se usa un valor fijo.",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken"] = "Access Token (productivo)",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken.hint"] = "Access Token obtenido desde el dashboard de desarrollador de MercadoPago.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey"] = "Public Key (productivo)",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey.hint"] = "Public Key obtenido desde el dashboard de desarrollador de MercadoPago.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKeySandbox"] = "Public Key (sandbox)",
            ["Plugins.Payments.MercadoPago.Fields.AccessTokenSandbox"] = "Access Token (sandbox)",
            ["Plugins.Payments.MercadoPago.Fields.UseLog"] = "Usar log",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentMethods"] = "Métodos de pago excluidos",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentMethods.hint"] = "Excluye marcas de tarjetas de crédito o débito, como Visa, Mastercard o American Express, entre otras.",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentTypes"] = "Tipos de pago excluidos",
            ["Plugins.Payments.MercadoPago.Fields.ExcludePaymentTypes.hint"] = "Excluye tipos de medios de pago no deseados, como efectivo, tarjetas de crédito o débito.",
            ["Plugins.Payments.MercadoPago.Fields.Installments"] = "Mensualidades",
            ["Plugins.Payments.MercadoPago.Fields.Installments.hint"] = "Cantidad máxima de mensualidades a ofrecer (1 a 12). Las mensualidades realmente disponibles dependen de tu cuenta de MercadoPago.",
            ["Plugins.Payments.MercadoPago.Fields.Installments.Range"] = "Las mensualidades deben ser un valor entre 1 y 12.",
            ["Plugins.Payments.MercadoPago.Fields.AccessToken.Required"] = "El Access Token productivo es obligatorio cuando el modo sandbox está desactivado.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKey.Required"] = "El Public Key productivo es obligatorio cuando el modo sandbox está desactivado.",
            ["Plugins.Payments.MercadoPago.Fields.AccessTokenSandbox.Required"] = "El Access Token de sandbox es obligatorio cuando el modo sandbox está activado.",
            ["Plugins.Payments.MercadoPago.Fields.PublicKeySandbox.Required"] = "El Public Key de sandbox es obligatorio cuando el modo sandbox está activado.",
            ["Plugins.Payments.MercadoPago.Fields.BinaryMode"] = "Modo binario",
            ["Plugins.Payments.MercadoPago.Fields.BinaryMode.hint"] = "Solo permite transacciones aprobadas o rechazadas.",
            ["Plugins.Payments.MercadoPago.Fields.ScriptMercadoPagoLocale"] = "Locale de MercadoPago",
            ["Plugins.Payments.MercadoPago.Fields.ScriptMercadoPagoLocale.hint"] = "Identificador de país/locale que se pasa al SDK JS de MercadoPago (México: es-MX).",
            ["Plugins.Payments.MercadoPago.Fields.WebhookSecret"] = "Clave secreta de Webhook",
            ["Plugins.Payments.MercadoPago.Fields.WebhookSecret.hint"] = "Clave de firma de notificaciones (Webhooks) obtenida en 'Tus integraciones' del dashboard de MercadoPago. Se usa para validar la firma x-signature.",
            ["Plugins.Payments.MercadoPago.Fields.WebhookUrl"] = "URL del Webhook",
            ["Plugins.Payments.MercadoPago.Fields.WebhookUrl.hint"] = "URL de notificaciones de esta tienda. Cópiala en el panel de MercadoPago para recibir automáticamente los cambios de estado de los pagos.",
            ["Plugins.Payments.MercadoPago.Fields.Error"] = "Ha ocurrido un error al procesar el pago. Vuelve a intentarlo o comunícate con el administrador del sitio.",
            ["Plugins.Payments.MercadoPago.PaymentMethodDescription"] = "Paga con MercadoPago.",
            ["Plugins.Payments.MercadoPago.Pay.MyAccountOrders"] = "Mi cuenta - Órdenes",
            ["Plugins.Payments.MercadoPago.Pay.OrderInformation"] = "Información de la orden",
            ["Plugins.Payments.MercadoPago.Pay.OrderId"] = "Id de orden",
            ["Plugins.Payments.MercadoPago.Pay.OrderTotal"] = "Total de la orden",
            ["Plugins.Payments.MercadoPago.Failure.Message"] = "El pago no se realizó. Puedes intentar nuevamente desde el detalle del pedido.",
            ["Plugins.Payments.MercadoPago.Pending.Message"] = "Tu pago está pendiente de confirmación.",
            ["Plugins.Payments.MercadoPago.Configure.Title.Sandbox"] = "Modo sandbox (pruebas)",
            ["Plugins.Payments.MercadoPago.Configure.Title.Production"] = "Modo productivo (en vivo)",
            ["Plugins.Payments.MercadoPago.Configure.Banner.Sandbox"] = "No se realizan cargos reales. Los pagos se simulan con credenciales y tarjetas de prueba.",
            ["Plugins.Payments.MercadoPago.Configure.Banner.Production"] = "Se procesan cargos reales. Asegúrate de que tus credenciales productivas sean correctas.",
            ["Plugins.Payments.MercadoPago.Configure.DevelopersLink"] = "Abrir MercadoPago Developers",
            ["Plugins.Payments.MercadoPago.Configure.Section.Credentials"] = "Credenciales y entorno",
            ["Plugins.Payments.MercadoPago.Configure.Section.Credentials.Hint"] = "Elige el entorno y pega las llaves de API que le corresponden. Las llaves de sandbox nunca cobran dinero real; las productivas sí.",
            ["Plugins.Payments.MercadoPago.Configure.Subsection.SandboxCredentials"] = "Credenciales de sandbox (pruebas)",
            ["Plugins.Payments.MercadoPago.Configure.Subsection.ProductionCredentials"] = "Credenciales productivas (en vivo)",
            ["Plugins.Payments.MercadoPago.Configure.Section.Behavior"] = "Comportamiento del pago",
            ["Plugins.Payments.MercadoPago.Configure.Section.Behavior.Hint"] = "Ajusta cómo se procesa el cobro: mensualidades, modo binario y cargos adicionales.",
            ["Plugins.Payments.MercadoPago.Configure.Section.Checkout"] = "Checkout y exclusiones",
            ["Plugins.Payments.MercadoPago.Configure.Section.Diagnostics"] = "Diagnóstico",
            ["Plugins.Payments.MercadoPago.Configure.Section.Webhook"] = "Webhook y notificaciones",
            ["Plugins.Payments.MercadoPago.Configure.Section.Webhook.Hint"] = "MercadoPago notifica a esta tienda los cambios de estado de los pagos mediante un webhook. Registra la URL de abajo y pega el secreto de firma.",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.Copy"] = "Copiar",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.Copied"] = "Copiado",
            ["Plugins.Payments.MercadoPago.Configure.Webhook.PasteNote"] = "En el panel de MercadoPago ve a 'Tus integraciones' > Webhooks/Notificaciones y pega esta URL. Luego copia el secreto de firma generado en el campo de abajo.",
            ["Plugins.Payments.MercadoPago.Configure.Secret.Configured"] = "Configurado",
            ["Plugins.Payments.MercadoPago.Configure.Secret.LeaveBlank"] = "Déjalo en blanco para conservar el valor actual. Escribe un valor nuevo solo si quieres reemplazarlo.",
            ["Plugins.Payments.MercadoPago.Configure.Section.Help"] = "Ayuda y puesta en marcha",
            ["Plugins.Payments.MercadoPago.Configure.Help.QuickStart"] = "Empieza en 4 pasos",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step1"] = "Crea o inicia sesión en tu cuenta de MercadoPago y abre Developers > Tus integraciones para obtener tu Access Token y Public Key.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step2"] = "Elige el entorno de arriba (Sandbox para pruebas, Productivo para vender) y pega las credenciales que correspondan.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step3"] = "Registra la URL del webhook en MercadoPago y pega el secreto de firma en la sección de Webhook.",
            ["Plugins.Payments.MercadoPago.Configure.Help.Step4"] = "Guarda, luego habilita MercadoPago como método de pago y realiza una orden de prueba. Cambia a Productivo cuando todo funcione.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards"] = "Tarjetas de prueba",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Brand"] = "Marca",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Number"] = "Número",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Expiry"] = "Vence",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Cvv"] = "CVV",
            ["Plugins.Payments.MercadoPago.Configure.TestCardsTip"] = "Úsalas igual que las tarjetas de marcas internacionales, escribiendo alguno de los siguientes prefijos en el campo cardholderName del modal de MercadoPago:",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Apro"] = "APRO: Pago aprobado.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Cont"] = "CONT: Pago pendiente.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Call"] = "CALL: Rechazo, llamar para autorizar.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Fund"] = "FUND: Rechazo por monto insuficiente.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Secu"] = "SECU: Rechazo por código de seguridad.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Expi"] = "EXPI: Rechazo por fecha de expiración.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Form"] = "FORM: Rechazo por error en formulario.",
            ["Plugins.Payments.MercadoPago.Configure.TestCards.Othe"] = "OTHE: Rechazo general.",
            ["Plugins.Payments.MercadoPago.OrderNote.Pending"] = "Orden pendiente de pago (Pending). PaymentId: {0}",
            ["Plugins.Payments.MercadoPago.OrderNote.Completed"] = "Orden completada exitosamente (MercadoPago).",
            ["Plugins.Payments.MercadoPago.OrderNote.CannotMarkAsPaid"] = "[WARNING-SUCCESS] La orden no pudo marcarse como pagada. PaymentId: {0} - {1}",
            ["Plugins.Payments.MercadoPago.OrderNote.SuccessWarning"] = "[WARNING-SUCCESS] PaymentId: {0} - status: {1}",
            ["Plugins.Payments.MercadoPago.Error.SettingsNotLoaded"] = "No se cargaron los valores de configuración del plugin MercadoPago.",
            ["Plugins.Payments.MercadoPago.Error.QuerySecretMissing"] = "El secreto de consulta (query secret) de MercadoPago no está configurado.",
            ["Plugins.Payments.MercadoPago.Error.OrderInvalid"] = "La información de la orden es nula, está eliminada o ya fue pagada.",
            ["Plugins.Payments.MercadoPago.Error.OrderNotOwned"] = "La orden no pertenece al cliente actual.",
            ["Plugins.Payments.MercadoPago.Configure.Section.License"] = "Licencia",
            ["Plugins.Payments.MercadoPago.Configure.Section.License.Hint"] = "Modo de prueba: solo está disponible Sandbox. El modo Productivo se desbloquea cuando activas una licencia válida para este dominio. Mientras la aplicación esté desactivada (por defecto), el método está totalmente disponible en cualquier modo. Los pagos en curso nunca se interrumpen.",
            ["Plugins.Payments.MercadoPago.Fields.LicenseEnforcementEnabled"] = "Activar la aplicación de la licencia",
            ["Plugins.Payments.MercadoPago.Fields.LicenseEnforcementEnabled.hint"] = "Cuando se activa, el método de pago solo se ofrece en el o los dominios cubiertos por una licencia válida. Déjalo desactivado para que el método siempre esté disponible.",
            ["Plugins.Payments.MercadoPago.Fields.LicenseKey"] = "Clave de licencia",
            ["Plugins.Payments.MercadoPago.Fields.LicenseKey.hint"] = "Pega la clave de licencia firmada que recibiste en la compra (empieza con LSIG1). La clave se verifica sin conexión; no es un secreto.",
            ["Plugins.Payments.MercadoPago.License.StatusLabel"] = "Estado de la licencia",
            ["Plugins.Payments.MercadoPago.License.CurrentHost"] = "Dominio actual",
            ["Plugins.Payments.MercadoPago.License.LicensedDomains"] = "Dominios licenciados",
            ["Plugins.Payments.MercadoPago.License.LicensedTo"] = "Licenciado a",
            ["Plugins.Payments.MercadoPago.License.Status.Valid"] = "Válida",
            ["Plugins.Payments.MercadoPago.License.Status.Grace"] = "Válida (periodo de gracia - renueva pronto)",
            ["Plugins.Payments.MercadoPago.License.Status.Expired"] = "Expirada",
            ["Plugins.Payments.MercadoPago.License.Status.Unlicensed"] = "Sin licencia (no hay licencia válida para este dominio)",
            ["Plugins.Payments.MercadoPago.License.Status.EnforcementOff"] = "Aplicación desactivada (método siempre disponible)",
            ["Plugins.Payments.MercadoPago.License.Status.Development"] = "Entorno de desarrollo (aplicación omitida)",
            ["Plugins.Payments.MercadoPago.License.Trial.SandboxOnly"] = "Modo de prueba: solo está disponible Sandbox. El modo Productivo se desbloquea cuando activas una licencia válida para este dominio. Pega abajo una clave de licencia válida para salir en vivo.",
            ["Plugins.Payments.MercadoPago.License.Trial.BuyCallout"] = "Modo productivo disponible después de la compra.",
            ["Plugins.Payments.MercadoPago.License.ProductionLocked.Error"] = "El modo productivo está bloqueado: activa una licencia válida para este dominio para salir en vivo. Se mantuvo activado el modo Sandbox.",
            ["Plugins.Payments.MercadoPago.ResetConfiguration"] = "Restablecer configuración",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Hint"] = "Borra los ajustes del plugin (credenciales, secreto del webhook y comportamiento) y restaura la configuración por defecto. Tus traducciones se conservan y no se elimina ningún dato. Tendrás que volver a pegar tus llaves de API y el secreto del webhook.",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Confirm"] = "Esto restablece la configuración a sus valores por defecto y borra las credenciales y el secreto del webhook guardados (tendrás que volver a ingresarlos). Tus traducciones se conservan. ¿Continuar?",
            ["Plugins.Payments.MercadoPago.ResetConfiguration.Success"] = "La configuración se restableció a sus valores por defecto."
        }, language.Id);
    }

    /// <summary>
    /// Only delegates to the base class. The settings and locale resources written at install are
    /// not removed by this method.
    /// </summary>
    public override async Task UninstallAsync()
    {
        await base.UninstallAsync();
    }

    /// <summary>
    /// Appends the admin route directly to the store location with no separator, so it relies on
    /// GetStoreLocation ending in '/'. A location ending in '/' yields
    /// ".../Admin/PaymentMercadoPago/Configure".
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/PaymentMercadoPago/Configure";
    }

    /// <summary>
    /// Always returns a result carrying one error and never throws, consistent with
    /// RecurringPaymentType.NotSupported below.
    /// </summary>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        return Task.FromResult(new CancelRecurringPaymentResult { Errors = new[] { "Recurring payment not supported" } });
    }

    /// <summary>
    /// Decides whether the shopper may be sent through PostProcessPaymentAsync again for an
    /// existing order. A null order throws ArgumentNullException rather than returning false.
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Avoid hitting redirection too much.
        if ((DateTime.UtcNow - order.CreatedOnUtc).TotalSeconds < 5)
            return Task.FromResult(false);

        return Task.FromResult(true);
    }

    /// <summary>
    /// Always reports an error, matching SupportCapture =&gt; false.
    /// </summary>
    public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return Task.FromResult(new CapturePaymentResult { Errors = new[] { "Capture method not supported" } });
    }

    /// <summary>
    /// Computes the checkout fee from the current store's settings rather than the install-time
    /// values. Only AdditionalFee and AdditionalFeePercentage are passed on, and the cart is handed
    /// through unchanged.
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // The fee settings come from the current store's scope, as in HidePaymentMethodAsync.
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(store.Id);

        // The platform service does the arithmetic. With AdditionalFee 5, the percentage flag on
        // means 5 percent of the cart total, following the setting's hint text; with it off, a
        // fixed 5 is added. The zero fee saved at install adds nothing either way.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, settings.AdditionalFee, settings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Returns an empty request because the store collects no payment data itself; the shopper
    /// enters payment details after the redirect. ValidatePaymentFormAsync matches this by
    /// reporting no errors.
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        return Task.FromResult(new ProcessPaymentRequest());
    }

    /// <summary>
    /// Looks up the key seeded in SeedLocalesAsync, resolved for the current language. Shoppers on
    /// the Spanish language found at seeding see the Spanish text.
    /// </summary>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.PaymentMethodDescription");
    }

    /// <summary>
    /// The name returned here and the type returned by GetPublicViewComponent both identify the
    /// checkout view component, so they need to stay in step if the component is renamed.
    /// </summary>
    public string GetPublicViewComponentName()
    {
        return "PaymentMercadoPago";
    }

    /// <summary>
    /// Hides the payment method at checkout when production mode is locked by the license.
    /// Sandbox mode is always available.
    /// </summary>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        // The try covers the store lookup, the settings load and the license check. An exception
        // from any of them ends in the catch below.
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // The same store id scopes both the settings load and the license check, so both
            // decisions refer to one store.
            var storeId = store.Id;
            // The current store's settings, so a sandbox flag saved only on this store is the one
            // read here.
            var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(storeId);

            // Sandbox mode always keeps the method visible, so the license state is never
            // consulted for a sandbox store.
            if (settings.UseSandbox)
                return false;

            // Reached only with sandbox off. The method is hidden exactly when the license service
            // reports production as locked for this store. For example, UseSandbox false and a
            // locked result gives true, which hides the method, while an unlocked result gives
            // false, which shows it.
            return await _licenseService.IsProductionLockedAsync(storeId);
        }
        catch
        {
            // Fail safe: never hide the method due to a transient error (method must stay usable).
            return false;
        }
    }

    /// <summary>
    /// Runs after the order is placed with a Pending status. It sends the browser to the plugin's
    /// own Pay page instead of straight to the gateway.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var storeLocation = _webHelper.GetStoreLocation();
        // Built like the admin URL in GetConfigurationPageUrl, relying on the store location's
        // trailing slash.
        var url = $"{storeLocation}Plugins/PaymentMercadoPago/Pay";

        // The whole order goes to the MercadoPago service, which alone decides what the q
        // parameter carries.
        var query = await _mercadoPagoService.BuildPayQueryAsync(postProcessPaymentRequest.Order);
        // The query is appended as returned, with no further encoding at this step.
        var path = $"{url}?q={query}";

        // Requires an active request. Outside one, HttpContext is null and this line throws.
        _httpContextAccessor.HttpContext.Response.Redirect(path);
    }

    /// <summary>
    /// Every order starts out Pending, and nothing in this method marks it paid. No payment data is
    /// read from the request.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        return Task.FromResult(new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending });
    }

    /// <summary>
    /// Always returns an error, matching RecurringPaymentType.NotSupported.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        return Task.FromResult(new ProcessPaymentResult { Errors = new[] { "Recurring payment not supported" } });
    }

    /// <summary>
    /// Always returns an error, matching SupportRefund and SupportPartiallyRefund being false.
    /// </summary>
    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return Task.FromResult(new RefundPaymentResult { Errors = new[] { "Refund method not supported" } });
    }

    /// <summary>
    /// Always returns an empty list, so checkout never blocks on this form; the request built in
    /// GetPaymentInfoAsync carries no data to check.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        return Task.FromResult<IList<string>>(new List<string>());
    }

    /// <summary>
    /// Always returns an error, matching SupportVoid =&gt; false.
    /// </summary>
    public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return Task.FromResult(new VoidPaymentResult { Errors = new[] { "Void method not supported" } });
    }

    /// <summary>
    /// Must stay in step with the name returned by GetPublicViewComponentName.
    /// </summary>
    public Type GetPublicViewComponent()
    {
        return typeof(PaymentMercadoPagoViewComponent);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether capture is supported.
    /// </summary>
    public bool SupportCapture => false;

    /// <summary>
    /// Gets a value indicating whether partial refunds are supported.
    /// </summary>
    public bool SupportPartiallyRefund => false;

    /// <summary>
    /// Gets a value indicating whether refunds are supported.
    /// </summary>
    public bool SupportRefund => false;

    /// <summary>
    /// Gets a value indicating whether void is supported.
    /// </summary>
    public bool SupportVoid => false;

    /// <summary>
    /// Gets a recurring payment type.
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Gets the payment method type.
    /// </summary>
    public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;

    /// <summary>
    /// Gets a value indicating whether we should display a payment information page.
    /// </summary>
    public bool SkipPaymentInfo => false;

    #endregion
}

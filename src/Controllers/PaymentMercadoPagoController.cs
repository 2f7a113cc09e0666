/*
 * Serves the MercadoPago payment plugin's admin settings page and the customer pages that the
 * payment provider sends buyers back to. The GET Configure builds a form model from the stored
 * settings, hides secrets behind masked hints and adds license status. The POST Configure and
 * ResetConfiguration write settings, clear the settings and license caches, and then re-render by
 * calling the GET Configure, so the form always reflects what was stored. Pay asks the MercadoPago
 * service for a checkout model and passes it absolute callback URLs built by GetMercadoPagoPageUrl
 * from the current request. Pending, Success and Failure parse the returned external reference as
 * an order GUID before acting on that order.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Plugin.Payments.MercadoPago.Extensions;
using Nop.Plugin.Payments.MercadoPago.Licensing;
using Nop.Plugin.Payments.MercadoPago.Models;
using Nop.Plugin.Payments.MercadoPago.Services;
using Nop.Plugin.Payments.MercadoPago.Utility;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using static Nop.Plugin.Payments.MercadoPago.Default;

namespace Nop.Plugin.Payments.MercadoPago.Controllers;

/// <summary>
/// Every action that needs an order resolves it from the external reference GUID. Callback URLs are
/// rebuilt from the incoming request on each call and are never stored.
/// </summary>
public class PaymentMercadoPagoController : BasePaymentController
{
    #region Fields

    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly ILogger _logger;
    private readonly ISettingService _settingService;
    private readonly IOrderService _orderService;
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Used directly for the webhook secret and through SettingsCryptoHelper for the access tokens
    /// and public keys.
    /// </summary>
    private readonly IEncryptionService _encryptionService;
    private readonly IMercadoPagoService _mercadoPagoService;
    /// <summary>
    /// Decides whether production mode is locked for a store and reports license status. Its cache
    /// is invalidated after every settings write in this controller.
    /// </summary>
    private readonly IMercadoPagoLicenseService _licenseService;

    #endregion

    #region Ctor

    public PaymentMercadoPagoController(IStoreContext storeContext,
        IWorkContext workContext,
        ILogger logger,
        ISettingService settingService,
        IOrderService orderService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        INotificationService notificationService,
        IEncryptionService encryptionService,
        IMercadoPagoService mercadoPagoService,
        IMercadoPagoLicenseService licenseService)
    {
        _storeContext = storeContext;
        _workContext = workContext;
        _logger = logger;
        _settingService = settingService;
        _orderService = orderService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _notificationService = notificationService;
        _encryptionService = encryptionService;
        _mercadoPagoService = mercadoPagoService;
        _licenseService = licenseService;
    }

    #endregion

    #region Admin

    /// <summary>
    /// Loads the settings for the active store scope and maps them onto the form model. Secret
    /// fields are left empty and only flagged as set or not set. Each excluded-list string is split
    /// on commas, so a stored "3,7" becomes the selected ids 3 and 7.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    public async Task<IActionResult> Configure()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS))
            return AccessDeniedView();

        // Zero is the all-stores scope; a positive value is a specific store whose stored values
        // can override the global ones.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(storeId);

        var model = new ConfigurationModel
        {
            UseSandbox = settings.UseSandbox,
            UseLog = settings.UseLog,

            // Never echo secrets into the form. Submitting an empty value below means "keep the
            // currently stored value" instead of clearing it.
            AccessToken = string.Empty,
            IsAccessTokenSet = !string.IsNullOrEmpty(settings.AccessToken),
            AccessTokenMasked = BuildMaskedHint(settings.AccessToken),
            AccessTokenSandbox = string.Empty,
            IsAccessTokenSandboxSet = !string.IsNullOrEmpty(settings.AccessTokenSandbox),
            AccessTokenSandboxMasked = BuildMaskedHint(settings.AccessTokenSandbox),

            AdditionalFee = settings.AdditionalFee,
            AdditionalFeePercentage = settings.AdditionalFeePercentage,

            PublicKey = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.PublicKey),
            PublicKeySandbox = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.PublicKeySandbox),

            ActiveStoreScopeConfiguration = storeId,
            ExcludePaymentMethods = settings.ExcludePaymentMethods,
            ExcludePaymentTypes = settings.ExcludePaymentTypes,
            Installments = settings.Installments,
            BinaryMode = settings.BinaryMode,

            WebhookSecret = string.Empty,
            IsWebhookSecretSet = !string.IsNullOrEmpty(settings.WebhookSecret),
            WebhookSecretMasked = BuildMaskedHint(settings.WebhookSecret),
            WebhookUrl = GetMercadoPagoPageUrl(TypeNotify),

            LicenseEnforcementEnabled = settings.LicenseEnforcementEnabled,
            LicenseKey = settings.LicenseKey,

            SelectedPaymentMethodsItems = (settings.ExcludePaymentMethods ?? string.Empty).Split(",").ToList().ConvertListStringToListInt(),
            SelectedPaymentTypesItems = (settings.ExcludePaymentTypes ?? string.Empty).Split(",").ToList().ConvertListStringToListInt(),
        };

        // Needs model.ActiveStoreScopeConfiguration, so it must run after the model is built.
        await PopulateLicenseStatusAsync(model);

        // Offers every known payment method and type as an option. The ids are stored as strings
        // here, so they match the selected ids the view compares against.
        PaymentMethods.ForEach(x => model.ExcludePaymentMethodsItems.Add(new SelectListItem
        {
            Value = x.Id.ToString(),
            Text = x.Text
        }));
        PaymentTypes.ForEach(x => model.ExcludePaymentTypesItems.Add(new SelectListItem
        {
            Value = x.Id.ToString(),
            Text = x.Text
        }));

        // Override checkboxes only mean something for a specific store. For the all-stores scope
        // they stay false.
        if (storeId > 0)
        {
            model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.UseSandbox, storeId);
            model.UseLog_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.UseLog, storeId);
            model.AccessToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AccessToken, storeId);
            model.AccessTokenSandbox_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AccessTokenSandbox, storeId);
            model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AdditionalFee, storeId);
            model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AdditionalFeePercentage, storeId);
            model.PublicKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.PublicKey, storeId);
            model.PublicKeySandbox_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.PublicKeySandbox, storeId);
            model.ExcludePaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.ExcludePaymentMethods, storeId);
            model.ExcludePaymentTypes_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.ExcludePaymentTypes, storeId);
            model.Installments_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.Installments, storeId);
            model.BinaryMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.BinaryMode, storeId);
            model.WebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.WebhookSecret, storeId);
            model.LicenseEnforcementEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.LicenseEnforcementEnabled, storeId);
            model.LicenseKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.LicenseKey, storeId);
        }

        // Uses an explicit plugin view path because the plugin's views are not in the default
        // location.
        return View("~/Plugins/Payments.MercadoPago/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// Saves the submitted form. Every exit path returns the GET Configure result, so the page is
    /// always rebuilt from what is stored and not from the posted values.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    [HttpPost]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS))
            return AccessDeniedView();

        // An invalid post saves nothing and shows the stored settings again.
        if (!ModelState.IsValid)
            return await Configure();

        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(storeId);

        // License enforcement happens before any setting is persisted: a production submission on an
        // unlicensed host is forced back to the sandbox environment.
        if (!model.UseSandbox && await _licenseService.IsProductionLockedAsync(
                storeId > 0 ? storeId : (await _storeContext.GetCurrentStoreAsync()).Id))
        {
            // Nothing has been saved at this point. Returning the GET form leaves every stored
            // setting as it was. The error is added to the UseSandbox field and also shown as a
            // page notification.
            model.UseSandbox = true;
            ModelState.AddModelError(nameof(model.UseSandbox),
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.License.ProductionLocked.Error"));
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.License.ProductionLocked.Error"));
            return await Configure();
        }

        // From here on, settings carries the values to save. The saves below read from this
        // object.
        settings.UseSandbox = model.UseSandbox;
        settings.UseLog = model.UseLog;

        // Blank secret fields are interpreted as "leave the stored value untouched" so the form
        // can render an empty placeholder instead of the encrypted secret.
        if (!string.IsNullOrWhiteSpace(model.AccessToken))
            settings.AccessToken = SettingsCryptoHelper.EncryptSetting(_encryptionService, model.AccessToken.Trim());

        // Same rule as the production token: a blank or whitespace value keeps the stored sandbox
        // token. A non-blank one is trimmed, then encrypted.
        if (!string.IsNullOrWhiteSpace(model.AccessTokenSandbox))
            settings.AccessTokenSandbox = SettingsCryptoHelper.EncryptSetting(_encryptionService, model.AccessTokenSandbox.Trim());

        settings.AdditionalFee = model.AdditionalFee;
        settings.AdditionalFeePercentage = model.AdditionalFeePercentage;

        // Unlike the tokens, the public keys are always overwritten, so a blank submission stores
        // a blank value.
        settings.PublicKey = SettingsCryptoHelper.EncryptSetting(_encryptionService, model.PublicKey);
        settings.PublicKeySandbox = SettingsCryptoHelper.EncryptSetting(_encryptionService, model.PublicKeySandbox);
        settings.ActiveStoreScopeConfiguration = storeId;
        // The selected ids are joined with commas. The ids 3 and 7 become "3,7", and no selection
        // becomes an empty string.
        settings.ExcludePaymentMethods = string.Join(",", model.SelectedPaymentMethodsItems.ToArray());
        settings.ExcludePaymentTypes = string.Join(",", model.SelectedPaymentTypesItems.ToArray());
        settings.Installments = model.Installments;
        settings.BinaryMode = model.BinaryMode;
        // The locale is fixed on every save and cannot be set from the form.
        settings.MercadoPagoLocale = "es-MX";

        // The webhook secret follows the same keep-if-blank rule, but it is encrypted with the
        // encryption service directly.
        if (!string.IsNullOrWhiteSpace(model.WebhookSecret))
            settings.WebhookSecret = _encryptionService.EncryptText(model.WebhookSecret.Trim());

        // Global-only: always saved without a per-store override (store scope id 0).
        settings.LicenseEnforcementEnabled = model.LicenseEnforcementEnabled;
        // Null becomes an empty string and surrounding whitespace is removed before saving.
        settings.LicenseKey = (model.LicenseKey ?? string.Empty).Trim();

        // Each per-store save follows its override checkbox: it saves for the chosen scope or
        // removes the store-specific value. The final false skips clearing the cache on each call,
        // so a single ClearCacheAsync runs at the end.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseLog, model.UseLog_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccessTokenSandbox, model.AccessTokenSandbox_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AccessToken, model.AccessToken_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PublicKey, model.PublicKey_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PublicKeySandbox, model.PublicKeySandbox_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExcludePaymentMethods, model.ExcludePaymentMethods_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExcludePaymentTypes, model.ExcludePaymentTypes_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Installments, model.Installments_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BinaryMode, model.BinaryMode_OverrideForStore, storeId, false);
        // The locale is saved for the current scope whatever the override checkboxes say.
        await _settingService.SaveSettingAsync(settings, x => x.MercadoPagoLocale, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WebhookSecret, model.WebhookSecret_OverrideForStore, storeId, false);
        // Scope 0 keeps the license fields global, so every store reads the same license settings.
        await _settingService.SaveSettingAsync(settings, x => x.LicenseEnforcementEnabled, 0, false);
        await _settingService.SaveSettingAsync(settings, x => x.LicenseKey, 0, false);

        // Needed because every save above skipped clearing the cache. Without it, the page rebuilt
        // next could read stale values.
        await _settingService.ClearCacheAsync();
        // License status depends on the settings just written, so its cached result must be
        // dropped too.
        _licenseService.InvalidateCache();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        return await Configure();
    }

    /// <summary>
    /// Replaces every setting in the active scope with defaults and keeps only the global license
    /// fields.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    [HttpPost]
    [ActionName("ResetConfiguration")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetConfiguration()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS))
            return AccessDeniedView();

        // A positive id resets only that store's values. Zero resets the all-stores values.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        // Preserve the license state across a settings reset so resetting one store scope does not
        // silently drop the global license configuration.
        var global = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(0);

        // Any property not set here takes the settings type's own default. Every reset creates a
        // new QuerySecret from 32 random bytes, which Base64 encodes as 44 characters.
        var defaultSettings = new MercadoPagoPaymentSettings
        {
            BinaryMode = true,
            Installments = 1,
            AdditionalFee = decimal.Zero,
            MercadoPagoLocale = "es-MX",
            UseLog = true,
            ActiveStoreScopeConfiguration = storeId,
            QuerySecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            LicenseEnforcementEnabled = global.LicenseEnforcementEnabled,
            LicenseKey = global.LicenseKey,
        };

        // Writes every property of the default object under the active scope. This also writes the
        // license fields into that scope.
        await _settingService.SaveSettingAsync(defaultSettings, storeId);
        await _settingService.ClearCacheAsync();
        // Clears the license cache for the same reason as after a normal save.
        _licenseService.InvalidateCache();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.ResetConfiguration.Success"));

        return await Configure();
    }

    #endregion

    #region Payment Flow

    /// <summary>
    /// Hands the query value q unchanged to the MercadoPago service, together with the absolute
    /// callback URLs. Any exception is logged with its message and sends the buyer to the error
    /// page instead of showing the payment view.
    /// </summary>
    public async Task<IActionResult> Pay(string q)
    {
        var urlError = GetMercadoPagoPageUrl(TypeError);

        try
        {
            var backUrls = new MercadoPagoBackUrls
            {
                Notify = GetMercadoPagoPageUrl(TypeNotify),
                Success = GetMercadoPagoPageUrl(TypeSuccess),
                Failure = GetMercadoPagoPageUrl(TypeFailure),
                Pending = GetMercadoPagoPageUrl(TypePending),
            };

            var payModel = await _mercadoPagoService.PreparePayModelAsync(q, backUrls);

            return View("~/Plugins/Payments.MercadoPago/Views/Pay.cshtml", payModel);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"PaymentMercadoPagoController.Pay: {ex.Message}", ex);

            return new RedirectResult(urlError);
        }
    }

    /// <summary>
    /// Handles the provider's pending redirect. It only records anything once the reference is a
    /// valid GUID, the order exists and is not deleted, and the order belongs to the signed-in
    /// customer.
    /// </summary>
    public async Task<IActionResult> Pending([FromQuery] QueryDataPaymentPendingModel paymentPending)
    {
        var urlError = GetMercadoPagoPageUrl(TypeError);

        // Both the payment id and the external reference are required. The whole query model is
        // logged as JSON to help diagnose the call.
        if (string.IsNullOrEmpty(paymentPending.PaymentId) || string.IsNullOrEmpty(paymentPending.ExternalReference))
        {
            await _logger.WarningAsync("Payment pending query request:" + JsonSerializer.Serialize(paymentPending));
            return new RedirectResult(urlError);
        }

        // The external reference must parse as the order GUID. Any other format is logged and
        // redirected to the error page.
        if (!Guid.TryParse(paymentPending.ExternalReference, out var urlGuid))
        {
            await _logger.WarningAsync("Payment pending: invalid external reference:" + JsonSerializer.Serialize(paymentPending));
            return new RedirectResult(urlError);
        }

        var order = await _orderService.GetOrderByGuidAsync(urlGuid);
        var customer = await _workContext.GetCurrentCustomerAsync();

        // Prevents one customer from marking another customer's order as pending.
        if (order is null || order.Deleted || customer is null || customer.Id != order.CustomerId)
        {
            await _logger.WarningAsync("Payment pending query request:" + JsonSerializer.Serialize(paymentPending));
            return new RedirectResult(urlError);
        }

        // Record the pending status on the order, then send the customer to the completed-checkout page
        // so they see their order and can track the pending payment.
        await _mercadoPagoService.RecordPendingAsync(order, paymentPending.PaymentId);

        // On this path the order id in the route always comes from the validated order and never
        // from the query string.
        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
    }

    /// <summary>
    /// Handles the provider's success redirect. Before confirming the payment it checks that the
    /// reference parses as a GUID, that an order has that GUID, and that the order belongs to the
    /// current customer.
    /// </summary>
    public async Task<IActionResult> Success([FromQuery] SuccessModel paymentSuccess)
    {
        var urlError = GetMercadoPagoPageUrl(TypeError);

        // A null model or an empty reference cannot identify an order, so nothing is confirmed.
        if (paymentSuccess is null || string.IsNullOrEmpty(paymentSuccess.ExternalReference))
        {
            await _logger.WarningAsync("Payment success Error (null or ExternalReference empty)");
            return new RedirectResult(urlError);
        }

        if (!Guid.TryParse(paymentSuccess.ExternalReference, out var urlGuid))
        {
            await _logger.WarningAsync($"Payment success: invalid external reference ({paymentSuccess.ExternalReference})");
            return new RedirectResult(urlError);
        }

        var order = await _orderService.GetOrderByGuidAsync(urlGuid);
        var customer = await _workContext.GetCurrentCustomerAsync();

        // On a mismatch, the payment id, status and reference are logged so the failed callback
        // can be traced.
        if (order is null || customer is null || customer.Id != order.CustomerId)
        {
            await _logger.WarningAsync(
                "Payment success: order validation failed (null order, no customer or customer mismatch). " +
                $"PaymentId:{paymentSuccess.PaymentId}; status:{paymentSuccess.Status}; reference:{paymentSuccess.ExternalReference}");
            return new RedirectResult(urlError);
        }

        // Confirm the payment, then send the customer to the completed-checkout page.
        await _mercadoPagoService.ConfirmSuccessAsync(order, paymentSuccess);

        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
    }

    /// <summary>
    /// Shows the error view in place, while the other actions redirect to this page's URL.
    /// </summary>
    public IActionResult Error()
    {
        return View(ErrorViewPath);
    }

    /// <summary>
    /// Handles the provider's failure redirect. It looks the order up by GUID only and renders a
    /// view instead of redirecting. A missing model, an invalid GUID or an unknown order all show
    /// the error view.
    /// </summary>
    public async Task<IActionResult> Failure([FromQuery] QueryDataPaymentFailureModel model)
    {
        if (model == null || !Guid.TryParse(model.ExternalReference, out var urlGuid))
            return View(ErrorViewPath);

        var order = await _orderService.GetOrderByGuidAsync(urlGuid);

        if (order == null)
            return View(ErrorViewPath);

        // Only the order id goes to the failure view.
        return View(FailureViewPath, new GenericModel { OrderId = order.Id });
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Fills the license fields of the model from the license service. Scope 0 falls back to the
    /// current store's id, because production lock is checked per real store.
    /// </summary>
    private async Task PopulateLicenseStatusAsync(ConfigurationModel model)
    {
        var status = await _licenseService.GetStatusAsync();
        var storeId = model.ActiveStoreScopeConfiguration > 0
            ? model.ActiveStoreScopeConfiguration
            : (await _storeContext.GetCurrentStoreAsync()).Id;

        model.ProductionLocked = await _licenseService.IsProductionLockedAsync(storeId);
        model.LicenseIsValid = status.IsValid;
        model.LicenseInGracePeriod = status.IsInGracePeriod;
        model.LicenseCurrentHost = status.CurrentHost;
        model.LicensedTo = status.LicensedTo;
        // A null or empty domain list becomes an empty string. Otherwise the domains are joined
        // with ", ".
        model.LicensedDomainsText = status.LicensedDomains is { Count: > 0 }
            ? string.Join(", ", status.LicensedDomains)
            : string.Empty;

        // The checks run in a fixed order and the first true one wins. A development host always
        // shows the development status even if its license has expired, and a grace period is
        // reported before expiry.
        var statusKey = status.IsDevelopmentHost ? "Plugins.Payments.MercadoPago.License.Status.Development"
            : !status.IsEnforcementEnabled ? "Plugins.Payments.MercadoPago.License.Status.EnforcementOff"
            : status.IsInGracePeriod ? "Plugins.Payments.MercadoPago.License.Status.Grace"
            : status.IsExpired ? "Plugins.Payments.MercadoPago.License.Status.Expired"
            : status.IsValid ? "Plugins.Payments.MercadoPago.License.Status.Valid"
            : "Plugins.Payments.MercadoPago.License.Status.Unlicensed";

        model.LicenseStatusText = await _localizationService.GetResourceAsync(statusKey);
    }

    /// <summary>
    /// Shows a fixed-length mask whenever a value is stored, so the form shows only that a secret
    /// exists, not its length or content.
    /// </summary>
    private static string BuildMaskedHint(string storedValue)
    {
        return string.IsNullOrEmpty(storedValue) ? string.Empty : "••••••••";
    }

    public string GetMercadoPagoPageUrl(string typeUrl)
    {
        // The scheme comes from Request.IsHttps as the app sees the request. Request.Host.Value
        // includes the port when one was given.
        var baseUrl = (Request.IsHttps ? "https://" : "http://") + Request.Host.Value;

        return typeUrl switch
        {
            "Notify" => baseUrl + "/Plugins/PaymentMercadoPago/Notify",
            "Success" => baseUrl + "/Plugins/PaymentMercadoPago/Success",
            "Failure" => baseUrl + "/Plugins/PaymentMercadoPago/Failure",
            "Pending" => baseUrl + "/Plugins/PaymentMercadoPago/Pending",
            "Error" => baseUrl + "/Plugins/PaymentMercadoPago/Error",
            _ => string.Empty
        };
    }

    #endregion
}

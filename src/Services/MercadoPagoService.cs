/*
 * Builds and redeems encrypted pay links for MercadoPago checkout, then records the payment
 * outcome on nopCommerce orders. BuildPayQueryAsync encrypts an order summary under a per-store or
 * global query secret. PreparePayModelAsync takes that token back, decrypts it with the same
 * secret, and checks that the order is still payable and belongs to the current customer. It then
 * creates a MercadoPago preference using the live or sandbox access token and returns it to the
 * view with the settings. Both sides must resolve the same secret through
 * GetOrCreateQuerySecretAsync, or the token cannot be decrypted. ConfirmSuccessAsync and
 * RecordPendingAsync then mark the order paid or add notes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using MercadoPago.Client.Preference;
using MercadoPago.Resource.Preference;
using MercadoPago.Config;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.MercadoPago.Extensions;
using Nop.Plugin.Payments.MercadoPago.Models;
using Nop.Plugin.Payments.MercadoPago.Utility;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;

namespace Nop.Plugin.Payments.MercadoPago.Services;

/// <summary>
/// Notification and return URLs for a MercadoPago checkout preference.
/// </summary>
public class MercadoPagoBackUrls
{
    /// <summary>
    /// Sent as the preference's NotificationUrl; the other three become its success, failure and
    /// pending return URLs.
    /// </summary>
    public string Notify { get; set; }
    public string Success { get; set; }
    public string Failure { get; set; }
    public string Pending { get; set; }
}

public class MercadoPagoService : IMercadoPagoService
{
    private readonly CurrencySettings _currencySettings;
    private readonly ICurrencyService _currencyService;
    private readonly IEncryptionService _encryptionService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;

    public MercadoPagoService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        IEncryptionService encryptionService,
        ILocalizationService localizationService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _encryptionService = encryptionService;
        _localizationService = localizationService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    /// <summary>
    /// 32 random bytes as Base64 always give a 44-character secret, which StringCipher uses as its
    /// passphrase.
    /// </summary>
    private static string GenerateQuerySecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Undoes BuildPayQueryAsync in reverse order: outer Base64, then StringCipher with the same
    /// secret, then JSON. URL encoding is not reversed here, so the argument must already be
    /// URL-decoded. A wrong secret or altered token makes a step throw.
    /// </summary>
    private static GenericModel DecryptOrderInfo(string payHandlerQueryString, string querySecret)
    {
        var decoded = Base64Helper.Base64Decode(payHandlerQueryString);
        var json = StringCipher.Decrypt(decoded, querySecret);
        return Newtonsoft.Json.JsonConvert.DeserializeObject<GenericModel>(json);
    }

    /// <summary>
    /// The store-scoped value wins, then the global row. A secret is generated only when both are
    /// empty, and it is stored globally so every store shares it from then on.
    /// </summary>
    public async Task<string> GetOrCreateQuerySecretAsync(int storeId)
    {
        var storeSettings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(storeId);
        if (!string.IsNullOrEmpty(storeSettings.QuerySecret))
            return storeSettings.QuerySecret;

        // Fall back to the global row.
        var globalSettings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(0);
        // Reached when the store has no override, so every store without its own secret resolves
        // to this same value.
        if (!string.IsNullOrEmpty(globalSettings.QuerySecret))
            return globalSettings.QuerySecret;

        // Generate and persist a fresh secret in the global scope.
        var secret = GenerateQuerySecret();
        globalSettings.QuerySecret = secret;
        await _settingService.SaveSettingAsync(globalSettings, x => x.QuerySecret);
        // Clears the cached settings so the next load, including PreparePayModelAsync's, returns
        // the new secret and does not generate a second one.
        await _settingService.ClearCacheAsync();
        return secret;
    }

    /// <summary>
    /// The token is Base64 of the StringCipher output, which is itself Base64 of salt, IV and
    /// ciphertext, then URL-encoded so that '+', '/' and '=' survive a query string.
    /// </summary>
    public async Task<string> BuildPayQueryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var querySecret = await GetOrCreateQuerySecretAsync(order.StoreId);
        var orderInfo = new GenericModel
        {
            Reference = order.OrderGuid.ToString(),
            Total = order.OrderTotal.ToString(),
            OrderGuid = order.OrderGuid.ToString(),
            OrderId = order.Id,
            PaymentMethodName = order.PaymentMethodSystemName
        };
        // Written with System.Text.Json but read with Newtonsoft in DecryptOrderInfo, so
        // GenericModel property names must map the same way in both.
        var json = System.Text.Json.JsonSerializer.Serialize(orderInfo);
        var data = StringCipher.Encrypt(json, querySecret);
        return HttpUtility.UrlEncode(Base64Helper.Base64Encode(data));
    }

    /// <summary>
    /// Throws InvalidOperationException with a localized message when the settings, keys, secret,
    /// order or ownership checks fail. The order comes from the database by the decrypted OrderId,
    /// so the token chooses only which order is paid, not the amount.
    /// </summary>
    public async Task<PayModel> PreparePayModelAsync(string payHandlerQueryString, MercadoPagoBackUrls backUrls)
    {
        ArgumentNullException.ThrowIfNull(backUrls);
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>(store.Id);
        if (settings is null)
            throw new InvalidOperationException(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Error.SettingsNotLoaded"));

        // UseSandbox chooses which stored access token is decrypted; the same token is later
        // passed per request to the preference client.
        var accessToken = settings.UseSandbox
            ? SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.AccessTokenSandbox)
            : SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.AccessToken);

        // Only live mode requires both the access token and the public key; in sandbox mode empty
        // values are not caught here.
        if (!settings.UseSandbox)
        {
            var publicKey = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.PublicKey);
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(publicKey))
                throw new InvalidOperationException(
                    await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Error.SettingsNotLoaded"));
        }

        // Resolves the secret exactly as BuildPayQueryAsync did for the order's store, so a token
        // made for one store decrypts only where the same secret resolves.
        var querySecret = await GetOrCreateQuerySecretAsync(store.Id);
        if (string.IsNullOrEmpty(querySecret))
            throw new InvalidOperationException(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Error.QuerySecretMissing"));

        var orderRequestInfo = DecryptOrderInfo(payHandlerQueryString, querySecret);

        // Paid or deleted orders are rejected, so a reused link cannot start a second charge for
        // the same order.
        var order = await _orderService.GetOrderByIdAsync(orderRequestInfo.OrderId);
        if (order is null || order.Deleted || order.PaymentStatus == PaymentStatus.Paid)
            throw new InvalidOperationException(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Error.OrderInvalid"));

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        // A token from another customer's session fails here, even though it decrypts correctly.
        if (currentCustomer is null || order.CustomerId != currentCustomer.Id)
            throw new InvalidOperationException(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.Error.OrderNotOwned"));

        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // Falls back to "MXN" when the primary currency id matches no currency.
        var currencyCode = primaryCurrency?.CurrencyCode ?? "MXN";
        // The whole order goes in as one item of quantity 1 priced at OrderTotal. Installments
        // below 1 become 1, so a stored 0 is sent as 1 and 6 stays 6.
        var preferenceRequest = new PreferenceRequest
        {
            Items = new List<PreferenceItemRequest>
            {
                new()
                {
                    // Example title for store "Shop" and order 42: "Shop Order 42".
                    Title = $"{store.Name} Order {order.Id}",
                    Quantity = 1,
                    CurrencyId = currencyCode,
                    UnitPrice = order.OrderTotal,
                    PictureUrl = string.Empty,
                    CategoryId = "0"
                }
            },
            PaymentMethods = new PreferencePaymentMethodsRequest
            {
                Installments = settings.Installments >= 1 ? settings.Installments : 1
            },
            ExternalReference = orderRequestInfo.Reference,
            NotificationUrl = backUrls.Notify,
            BackUrls = new PreferenceBackUrlsRequest
            {
                Success = backUrls.Success,
                Failure = backUrls.Failure,
                Pending = backUrls.Pending
            },
            AutoReturn = "approved",
            BinaryMode = settings.BinaryMode
        };

        if (!string.IsNullOrEmpty(settings.ExcludePaymentMethods))
        {
            // Entries are split on commas without trimming, so "visa, master" gives "visa" and "
            // master". Item1 of the helper's tuple holds the excluded methods.
            var paymentsList = settings.ExcludePaymentMethods.Split(",")?.ToList();
            preferenceRequest.PaymentMethods.ExcludedPaymentMethods =
                paymentsList.GetListExludePayments(Default.ExcludeType.PAYMENT_METHOD).Item1;
        }

        if (!string.IsNullOrEmpty(settings.ExcludePaymentTypes))
        {
            // Item2 of the same helper's tuple holds the excluded payment types.
            var paymentsList = settings.ExcludePaymentTypes.Split(",")?.ToList();
            preferenceRequest.PaymentMethods.ExcludedPaymentTypes =
                paymentsList.GetListExludePayments(Default.ExcludeType.PAYMENT_TYPE).Item2;
        }

        var client = new global::MercadoPago.Client.Preference.PreferenceClient();
        // The access token is set per request rather than globally, so live and sandbox stores can
        // run side by side.
        var preference = await client.CreateAsync(preferenceRequest,
            new global::MercadoPago.Client.RequestOptions { AccessToken = accessToken });

        // Decrypt the public keys back to plaintext for the view layer.
        settings.PublicKey = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.PublicKey);
        // The settings object returned to the view carries plaintext public keys, while the access
        // tokens stay as stored.
        settings.PublicKeySandbox = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.PublicKeySandbox);

        // OrderInformation is rebuilt from the database order; Reference, logo and method name are
        // left empty.
        return new PayModel
        {
            mercadoPagoPaymentSettings = settings,
            PreferenceClientMercadoPago = preference,
            OrderInformation = new GenericModel
            {
                OrderGuid = order.OrderGuid.ToString(),
                OrderId = order.Id,
                Total = order.OrderTotal.ToString(),
                PaymentMethodName = string.Empty,
                LogoUrl = string.Empty,
                Reference = string.Empty
            }
        };
    }

    /// <summary>
    /// Only orders that CanMarkOrderAsPaid accepts get transaction data and a status change.
    /// Otherwise the order is left as it is and a hidden note records the payment id and type, so a
    /// repeated confirmation for an order that can no longer be marked paid adds only a note.
    /// </summary>
    public async Task ConfirmSuccessAsync(Order order, SuccessModel paymentSuccess)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(paymentSuccess);

        if (_orderProcessingService.CanMarkOrderAsPaid(order))
        {
            order.AuthorizationTransactionId = paymentSuccess.PaymentId.ToString();
            order.AuthorizationTransactionCode = paymentSuccess.PaymentType;
            order.AuthorizationTransactionResult =
                System.Text.Json.JsonSerializer.Serialize(paymentSuccess);
            // Saves the transaction fields before MarkOrderAsPaidAsync runs, so they are on the
            // order it updates.
            await _orderService.UpdateOrderAsync(order);
            await _orderProcessingService.MarkOrderAsPaidAsync(order);
            // Set after the paid transition so Complete is the status left on the order, then
            // saved by a second update.
            order.OrderStatus = OrderStatus.Complete;
            await _orderService.UpdateOrderAsync(order);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.OrderNote.Completed"),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
        else
        {
            // The localized format expects {0} for the payment id and {1} for the payment type.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = string.Format(
                    await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.OrderNote.CannotMarkAsPaid"),
                    paymentSuccess.PaymentId,
                    paymentSuccess.PaymentType),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Adds only a hidden note with the payment id in {0}; order and payment status are not
    /// changed.
    /// </summary>
    public async Task RecordPendingAsync(Order order, string paymentId)
    {
        ArgumentNullException.ThrowIfNull(order);
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = string.Format(
                await _localizationService.GetResourceAsync("Plugins.Payments.MercadoPago.OrderNote.Pending"),
                paymentId),
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}

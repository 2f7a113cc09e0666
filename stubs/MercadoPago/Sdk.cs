// Stand-in for MercadoPago's .NET SDK and API, the payment gateway (not served by NuGet). It keeps
// what it receives in memory and answers unpaid: no payment exists unless a test records one.

using System.Collections.Concurrent;

namespace MercadoPago.Config
{
    /// <summary>
    /// Empty in this stub; the SDK's MercadoPagoConfig holds a global AccessToken.
    /// </summary>
    public static class MercadoPagoConfig
    {
    }
}

namespace MercadoPago.Client
{
    public class RequestOptions
    {
        public string AccessToken { get; set; }
    }
}

namespace MercadoPago.Client.Preference
{
    public class PreferenceItemRequest
    {
        public string Title { get; set; }
        public int? Quantity { get; set; }
        public string CurrencyId { get; set; }
        public decimal? UnitPrice { get; set; }
        public string PictureUrl { get; set; }
        public string CategoryId { get; set; }
    }

    public class PreferencePaymentMethodRequest
    {
        public string Id { get; set; }
    }

    public class PreferencePaymentTypeRequest
    {
        public string Id { get; set; }
    }

    public class PreferencePaymentMethodsRequest
    {
        public int? Installments { get; set; }
        public IList<PreferencePaymentMethodRequest> ExcludedPaymentMethods { get; set; }
        public IList<PreferencePaymentTypeRequest> ExcludedPaymentTypes { get; set; }
    }

    public class PreferenceBackUrlsRequest
    {
        public string Success { get; set; }
        public string Failure { get; set; }
        public string Pending { get; set; }
    }

    public class PreferenceRequest
    {
        public IList<PreferenceItemRequest> Items { get; set; }
        public PreferencePaymentMethodsRequest PaymentMethods { get; set; }
        public string ExternalReference { get; set; }
        public string NotificationUrl { get; set; }
        public PreferenceBackUrlsRequest BackUrls { get; set; }
        public string AutoReturn { get; set; }
        public bool? BinaryMode { get; set; }
    }

    public class PreferenceClient
    {
        /// <summary>Every preference request the gateway accepted, by the id it gave the preference.</summary>
        public static ConcurrentDictionary<string, PreferenceRequest> Received { get; } = new();

        public Task<Resource.Preference.Preference> CreateAsync(PreferenceRequest request, RequestOptions requestOptions)
        {
            // This stub throws when the options carry no token, where the SDK's client falls back
            // to MercadoPagoConfig.AccessToken.
            if (string.IsNullOrEmpty(requestOptions?.AccessToken))
                throw new InvalidOperationException("MercadoPago API: 401 unauthorized, no access token was given.");

            var id = Guid.NewGuid().ToString("N");
            Received[id] = request;
            return Task.FromResult(new Resource.Preference.Preference
            {
                Id = id,
                InitPoint = "https://www.mercadopago.com.mx/checkout/v1/redirect?pref_id=" + id,
                SandboxInitPoint = "https://sandbox.mercadopago.com.mx/checkout/v1/redirect?pref_id=" + id
            });
        }
    }
}

namespace MercadoPago.Resource.Preference
{
    public class Preference
    {
        public string Id { get; set; }
        public string InitPoint { get; set; }
        public string SandboxInitPoint { get; set; }
    }
}

namespace MercadoPago.Resource.Payment
{
    public class Payment
    {
        public long? Id { get; set; }
        public string Status { get; set; }
        public string ExternalReference { get; set; }
    }
}

namespace MercadoPago.Client.Payment
{
    public class PaymentClient
    {
        /// <summary>
        /// GetAsync here yields null for an id not recorded, where the SDK's client throws an API
        /// exception.
        /// </summary>
        private static readonly ConcurrentDictionary<long, Resource.Payment.Payment> Payments = new();

        /// <summary>Makes a payment exist at the gateway; only a test calls this.</summary>
        public static void Record(Resource.Payment.Payment payment) => Payments[payment.Id.Value] = payment;

        /// <summary>The recorded payment, or nothing for an id the gateway does not hold.</summary>
        public Task<Resource.Payment.Payment> GetAsync(long id, RequestOptions requestOptions) =>
            Task.FromResult(Payments.GetValueOrDefault(id));
    }
}

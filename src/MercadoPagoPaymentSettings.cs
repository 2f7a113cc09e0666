/*
 * Holds one store's MercadoPago plugin configuration as a nopCommerce settings object: fees, live
 * and sandbox keys, checkout options and the query and webhook secrets. The payment service loads
 * it per store, picks live or sandbox keys by UseSandbox, and clamps Installments to at least one.
 */
using Nop.Core.Configuration;

namespace Nop.Plugin.Payments.MercadoPago;

public class MercadoPagoPaymentSettings : ISettings
{
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFeePercentage { get; set; }
    public int ActiveStoreScopeConfiguration { get; set; }
    public bool UseSandbox { get; set; }
    public string PublicKey { get; set; }
    public string AccessToken { get; set; }
    public string PublicKeySandbox { get; set; }
    public string AccessTokenSandbox { get; set; }
    public bool UseLog { get; set; }
    public string ExcludePaymentMethods { get; set; }
    public string ExcludePaymentTypes { get; set; }
    public int Installments { get; set; } = 1;
    public bool BinaryMode { get; set; } = true;
    public string MercadoPagoLocale { get; set; } = "es-MX";
    /// <summary>
    /// Left empty until MercadoPagoService.GetOrCreateQuerySecretAsync generates one and saves it
    /// in the global (store 0) scope.
    /// </summary>
    public string QuerySecret { get; set; }
    public string WebhookSecret { get; set; }

    public string LicenseKey { get; set; }
    public bool LicenseEnforcementEnabled { get; set; } = true;
}

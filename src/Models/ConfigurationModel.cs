/*
 * Holds the admin Configure form: each setting comes with an _OverrideForStore flag, matching the
 * overrideForStore argument of SaveSettingOverridablePerStoreAsync, for the store in
 * ActiveStoreScopeConfiguration. Secret fields come in groups of input, Set flag and masked hint,
 * while the licence fields at the end carry the state of MercadoPagoLicenseStatus for display.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Nop.Plugin.Payments.MercadoPago.Models;

/// <summary>
/// The admin Configure form. Secrets are never sent back to the page: only whether one is stored
/// and a masked hint.
/// </summary>
public class ConfigurationModel
{
    /// <summary>
    /// The store the form edits; 0 is all stores, as in GetActiveStoreScopeConfigurationAsync.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }

    public bool UseLog { get; set; }
    public bool UseLog_OverrideForStore { get; set; }

    public string AccessToken { get; set; }
    public bool IsAccessTokenSet { get; set; }
    public string AccessTokenMasked { get; set; }
    public bool AccessToken_OverrideForStore { get; set; }

    public string AccessTokenSandbox { get; set; }
    public bool IsAccessTokenSandboxSet { get; set; }
    public string AccessTokenSandboxMasked { get; set; }
    public bool AccessTokenSandbox_OverrideForStore { get; set; }

    /// <summary>
    /// The public keys have no Set flag or masked hint, unlike the access tokens and the webhook
    /// secret.
    /// </summary>
    public string PublicKey { get; set; }
    public bool PublicKey_OverrideForStore { get; set; }

    public string PublicKeySandbox { get; set; }
    public bool PublicKeySandbox_OverrideForStore { get; set; }

    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    public string ExcludePaymentMethods { get; set; }
    public bool ExcludePaymentMethods_OverrideForStore { get; set; }
    /// <summary>
    /// Each exclusion list has three parts: the stored ids as text, the ids picked in the form and
    /// the options to pick from.
    /// </summary>
    public List<int> SelectedPaymentMethodsItems { get; set; } = new();
    public List<SelectListItem> ExcludePaymentMethodsItems { get; set; } = new();

    public string ExcludePaymentTypes { get; set; }
    public bool ExcludePaymentTypes_OverrideForStore { get; set; }
    public List<int> SelectedPaymentTypesItems { get; set; } = new();
    public List<SelectListItem> ExcludePaymentTypesItems { get; set; } = new();

    public int Installments { get; set; }
    public bool Installments_OverrideForStore { get; set; }

    public bool BinaryMode { get; set; }
    public bool BinaryMode_OverrideForStore { get; set; }

    public string WebhookSecret { get; set; }
    public bool IsWebhookSecretSet { get; set; }
    public string WebhookSecretMasked { get; set; }
    public bool WebhookSecret_OverrideForStore { get; set; }
    /// <summary>
    /// Unlike the settings above, it has no override flag.
    /// </summary>
    public string WebhookUrl { get; set; }

    public bool LicenseEnforcementEnabled { get; set; }
    public bool LicenseEnforcementEnabled_OverrideForStore { get; set; }
    public string LicenseKey { get; set; }
    public bool LicenseKey_OverrideForStore { get; set; }
    public string LicenseStatusText { get; set; }
    public bool LicenseIsValid { get; set; }
    public bool LicenseInGracePeriod { get; set; }
    public string LicenseCurrentHost { get; set; }
    public string LicensedTo { get; set; }
    /// <summary>
    /// A single text, where the status holds the domains as a list.
    /// </summary>
    public string LicensedDomainsText { get; set; }
    public bool ProductionLocked { get; set; }
}

namespace Nop.Plugin.Payments.MercadoPago.Licensing;

/// <summary>
/// Provides license status for the MercadoPago plugin.
/// </summary>
public interface IMercadoPagoLicenseService
{
    /// <summary>
    /// Retrieves the current license status.
    /// </summary>
    Task<MercadoPagoLicenseStatus> GetStatusAsync();

    /// <summary>
    /// Determines whether the plugin is currently licensed.
    /// </summary>
    Task<bool> IsStoreLicensedAsync(int storeId);

    /// <summary>
    /// Determines whether the plugin can be safely treated as unlicensed.
    /// </summary>
    Task<bool> IsStoreClearlyUnlicensedAsync(int storeId);

    /// <summary>
    /// Determines whether production payments should be blocked.
    /// </summary>
    Task<bool> IsProductionLockedAsync(int storeId);

    /// <summary>
    /// Forces re-validation on next access.
    /// </summary>
    void InvalidateCache();
}

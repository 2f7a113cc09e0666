namespace Nop.Plugin.Payments.MercadoPago.Licensing;

/// <summary>
/// The licence state shown on the Configure page.
/// </summary>
public class MercadoPagoLicenseStatus
{
    public bool IsEnforcementEnabled { get; set; }
    public bool IsDevelopmentHost { get; set; }
    public string CurrentHost { get; set; }
    public string LicensedTo { get; set; }
    public List<string> LicensedDomains { get; set; } = new();
    public bool IsValid { get; set; }
    public bool IsInGracePeriod { get; set; }
    public bool IsExpired { get; set; }
}

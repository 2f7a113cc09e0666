using MercadoPago.Resource.Preference;

namespace Nop.Plugin.Payments.MercadoPago.Models;

/// <summary>
/// What the Pay view needs: the settings of the active environment, the created preference and
/// the order.
/// </summary>
public class PayModel
{
    public MercadoPagoPaymentSettings mercadoPagoPaymentSettings { get; set; }
    public Preference PreferenceClientMercadoPago { get; set; }
    public GenericModel OrderInformation { get; set; }
}

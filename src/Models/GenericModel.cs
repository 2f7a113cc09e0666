namespace Nop.Plugin.Payments.MercadoPago.Models;

/// <summary>
/// Order and payment method data passed between the checkout, the Pay query and the views.
/// </summary>
public class GenericModel
{
    public string LogoUrl { get; set; }
    public string PaymentMethodName { get; set; }
    public string Reference { get; set; }
    public string Total { get; set; }
    public string OrderGuid { get; set; }
    public int OrderId { get; set; }
}

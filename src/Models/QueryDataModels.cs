using Microsoft.AspNetCore.Mvc;

namespace Nop.Plugin.Payments.MercadoPago.Models;

/// <summary>
/// The query string that MercadoPago appends to the success back URL.
/// </summary>
public class SuccessModel
{
    [FromQuery(Name = "payment_id")]
    public long? PaymentId { get; set; }

    [FromQuery(Name = "status")]
    public string Status { get; set; }

    [FromQuery(Name = "external_reference")]
    public string ExternalReference { get; set; }

    [FromQuery(Name = "payment_type")]
    public string PaymentType { get; set; }
}

/// <summary>
/// The query string that MercadoPago appends to the pending back URL.
/// </summary>
public class QueryDataPaymentPendingModel
{
    [FromQuery(Name = "payment_id")]
    public string PaymentId { get; set; }

    [FromQuery(Name = "external_reference")]
    public string ExternalReference { get; set; }
}

/// <summary>
/// The query string that MercadoPago appends to the failure back URL.
/// </summary>
public class QueryDataPaymentFailureModel
{
    [FromQuery(Name = "external_reference")]
    public string ExternalReference { get; set; }
}

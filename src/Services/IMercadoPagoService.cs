using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.MercadoPago.Models;

namespace Nop.Plugin.Payments.MercadoPago.Services;

/// <summary>
/// Handles MercadoPago payment orchestration within the nopCommerce flow.
/// </summary>
public interface IMercadoPagoService
{
    /// <summary>
    /// Gets or creates the secret key used to sign return URLs.
    /// </summary>
    Task<string> GetOrCreateQuerySecretAsync(int storeId);

    /// <summary>
    /// Builds the signed query string sent to the pay handler page.
    /// </summary>
    Task<string> BuildPayQueryAsync(Order order);

    /// <summary>
    /// Prepares the view model used to redirect to the pay handler.
    /// </summary>
    Task<PayModel> PreparePayModelAsync(string payHandlerQueryString, MercadoPagoBackUrls backUrls);

    /// <summary>
    /// Confirms an approved payment and marks the order as paid.
    /// </summary>
    Task ConfirmSuccessAsync(Order order, SuccessModel paymentSuccess);

    /// <summary>
    /// Records a pending payment and stores the MercadoPago payment id.
    /// </summary>
    Task RecordPendingAsync(Order order, string paymentId);
}

/*
 * Drives the example host's MercadoPago webhook endpoint end to end. Each test saves a sandbox
 * setup with a signing secret, checks out an order and records a payment at the gateway. It then
 * posts a notification signed with HMAC-SHA256 and inspects the status code, the order's payment
 * status, its notes and the log. Requests get 401 when no secret is stored or the signature is
 * missing, wrong or stale, and a settling error answers 500, after which a repeat of the same
 * notification marks the order paid.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MercadoPago.Client.Payment;
using MercadoPago.Resource.Payment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Xunit;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets a fresh host, and Dispose shuts it down.
/// </summary>
public class WebhookTests : IDisposable
{
    private const string Secret = "webhook-signing-secret";
    private readonly ExampleHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Signs as MercadoPago does: HMAC-SHA256 over "id:..;request-id:..;ts:..;".</summary>
    private static string Signature(string secret, long paymentId, string requestId, long ts) =>
        $"ts={ts},v1=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes($"id:{paymentId};request-id:{requestId};ts:{ts};"))).ToLowerInvariant();

    private Task<HttpResponseMessage> NotifyAsync(long paymentId, string signature)
    {
        // The payment id travels in both the query and the JSON body, while the signature covers
        // the id together with the x-request-id value and the timestamp.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/Plugins/PaymentMercadoPago/Notify?data.id={paymentId}&type=payment")
        {
            Content = new StringContent("{\"action\":\"payment.updated\",\"data\":{\"id\":\"" + paymentId + "\"}}", Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-request-id", "req-1");
        // A null signature sends no x-signature header at all.
        if (signature != null)
            request.Headers.Add("x-signature", signature);
        return _host.Browser.SendAsync(request);
    }

    private Task<HttpResponseMessage> SignedNotifyAsync(long paymentId) =>
        NotifyAsync(paymentId, Signature(Secret, paymentId, "req-1", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    /// <summary>A sandbox setup with the webhook secret, an order from checkout, and a payment for it at the gateway.</summary>
    private async Task<(Order Order, long PaymentId)> PaymentForNewOrderAsync(string status)
    {
        await _host.SaveSandboxAsync(("WebhookSecret", Secret));
        var (order, _) = await _host.CheckoutAsync();
        // Ids start at 1,000,000, so they never equal 1 or 42, the ids used for payments that are
        // never recorded.
        var paymentId = Random.Shared.NextInt64(1_000_000, long.MaxValue);
        // The payment's ExternalReference is the order GUID, which links this payment to the order
        // just checked out.
        PaymentClient.Record(new Payment { Id = paymentId, Status = status, ExternalReference = order.OrderGuid.ToString() });
        return (order, paymentId);
    }

    [Fact]
    public async Task Without_a_stored_webhook_secret_the_notification_is_refused()
    {
        // Nothing was saved in this test's fresh host, so no secret is stored and even a correctly
        // signed request is refused.
        var response = await NotifyAsync(1, Signature(Secret, 1, "req-1", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_missing_wrong_or_stale_signature_is_refused()
    {
        var (order, paymentId) = await PaymentForNewOrderAsync("approved");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.Equal(HttpStatusCode.Unauthorized, (await NotifyAsync(paymentId, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await NotifyAsync(paymentId, Signature("other-secret", paymentId, "req-1", now))).StatusCode);
        // A timestamp 301 seconds in the past is refused as stale even with the right secret.
        Assert.Equal(HttpStatusCode.Unauthorized, (await NotifyAsync(paymentId, Signature(Secret, paymentId, "req-1", now - 301))).StatusCode);
        // After three refusals the order is still pending.
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
    }

    [Fact]
    public async Task An_approved_payment_marks_the_order_paid()
    {
        var (order, paymentId) = await PaymentForNewOrderAsync("approved");

        var response = await SignedNotifyAsync(paymentId);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The gateway payment id becomes the order's authorization transaction id, and exactly one
        // note records the change.
        Assert.Equal(paymentId.ToString(), order.AuthorizationTransactionId);
        var note = Assert.Single(await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));
        Assert.Equal($"[MercadoPago webhook] Payment {paymentId} approved; order marked as paid.", note.Note);
    }

    [Fact]
    public async Task A_pending_payment_adds_a_note_and_leaves_the_order_unpaid()
    {
        var (order, paymentId) = await PaymentForNewOrderAsync("pending");

        var response = await SignedNotifyAsync(paymentId);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        var note = Assert.Single(await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));
        Assert.Equal($"[MercadoPago webhook] Payment {paymentId} status:pending", note.Note);
    }

    [Fact]
    public async Task A_payment_the_gateway_does_not_hold_is_logged_and_changes_nothing()
    {
        var (order, _) = await PaymentForNewOrderAsync("approved");
        const long unknownPaymentId = 42;

        var response = await SignedNotifyAsync(unknownPaymentId);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Id 42 was never recorded, so the lookup finds nothing; the answer is still 200, no note
        // is added and a warning is logged.
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Empty(await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));
        Assert.Contains(((Logger)_host.Get<ILogger>()).Entries,
            e => e.Level == "Warning" && e.Message == $"MercadoPago webhook: payment {unknownPaymentId} could not be resolved or has no external reference.");
    }

    /// <summary>Marking as paid fails once, as a dropped database connection would, then works.</summary>
    private sealed class FailsOnce(IOrderService orders) : IOrderProcessingService
    {
        private readonly OrderProcessingService _processing = new(orders);
        private bool _failed;

        public bool CanMarkOrderAsPaid(Order order) => _processing.CanMarkOrderAsPaid(order);

        /// <summary>
        /// The first call throws and sets _failed; every later call goes to the real processing
        /// service.
        /// </summary>
        public Task MarkOrderAsPaidAsync(Order order)
        {
            if (_failed)
                return _processing.MarkOrderAsPaidAsync(order);
            _failed = true;
            throw new TimeoutException("The database did not answer.");
        }
    }

    [Fact]
    public async Task An_error_while_settling_an_approved_payment_answers_500_and_the_retry_marks_it_paid()
    {
        // This is set before PaymentForNewOrderAsync first uses the host, because the replacement
        // services only apply when the host starts.
        _host.TestServices = services => services.AddSingleton<IOrderProcessingService>(
            provider => new FailsOnce(provider.GetRequiredService<IOrderService>()));
        var (order, paymentId) = await PaymentForNewOrderAsync("approved");

        Assert.Equal(HttpStatusCode.InternalServerError, (await SignedNotifyAsync(paymentId)).StatusCode);
        // The failed settle leaves the order pending and answers 500, so the same notification
        // sent again is settled rather than lost.
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

        Assert.Equal(HttpStatusCode.OK, (await SignedNotifyAsync(paymentId)).StatusCode);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
    }
}

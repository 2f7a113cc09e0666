/*
 * Drives the shopper's side of the plugin: the checkout offer, order confirmation, the Pay page
 * that builds the MercadoPago preference, the Success, Pending, Failure and Error pages, retry,
 * and the unsupported capture, refund, void and recurring calls. Most tests save a sandbox
 * configuration, run a checkout through the host, then follow the returned location with the
 * host's browser. Preferences sent out are read back from PreferenceClient.Received, keyed by
 * preference id, and matched to the order by its GUID in ExternalReference. Status changes are
 * asserted on the order object that CheckoutAsync returns.
 */
using System.Net;
using System.Web;
using MercadoPago.Client.Preference;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

public class CheckoutTests : IDisposable
{
    private const string Plugin = "/Plugins/PaymentMercadoPago/";
    private readonly ExampleHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>The q value as the shopper's browser sends it, unescaped without reading '+' as a space.</summary>
    private static string Query(string location) => Uri.UnescapeDataString(location[(location.IndexOf("?q=") + 3)..]);

    /// <summary>
    /// The HTML is decoded so that the assertions compare plain text.
    /// </summary>
    private async Task<string> GetAsync(string url) => WebUtility.HtmlDecode(await _host.Browser.GetStringAsync(url));

    [Fact]
    public async Task Checkout_offers_the_method_with_its_description_fee_and_payment_info()
    {
        // A fee of 3 marked as a percentage gives the expected fee of 6, which means the checkout
        // cart sums to 200 (200 × 3 / 100 = 6).
        await _host.SaveSandboxAsync(("AdditionalFee", "3"), ("AdditionalFeePercentage", "true"));

        var page = await GetAsync("/checkout");

        Assert.Contains("<p id=\"description\">Pay with MercadoPago.</p>", page);
        Assert.Contains("<span id=\"fee\">6</span>", page);
        // The logo URL is the store location, followed by Plugins/, the system name and /logo.png.
        Assert.Contains("<img src=\"http://localhost/Plugins/Payments.MercadoPago/logo.png\" alt=\"Payments.MercadoPago\" />", page);
        Assert.Contains("You will be redirected to Mercado Pago to complete your order.", page);
    }

    [Fact]
    public async Task A_store_in_sandbox_over_an_all_stores_production_setting_still_offers_the_method()
    {
        ((StoreContext)_host.Get<IStoreContext>()).ActiveStoreScopeConfiguration = 1;
        // With scope store 1 and the override flag, sandbox mode is saved only in store 1's own
        // row. Store 0 stays in production, and checkout still offers the method because the
        // store's row wins.
        await _host.SaveSandboxAsync(("UseSandbox_OverrideForStore", "true"));

        Assert.False((await _host.SettingsAsync(0)).UseSandbox);
        Assert.Contains("<p id=\"description\">Pay with MercadoPago.</p>", await GetAsync("/checkout"));
    }

    [Fact]
    public async Task Confirm_creates_a_pending_order_and_Pay_creates_the_preference_from_it()
    {
        // A fixed fee of 10 on the 200 cart gives the 210 total. Method ids 1 and 7 and type id 4
        // come back below as visa, oxxo and ticket.
        await _host.SaveSandboxAsync(("AdditionalFee", "10"), ("Installments", "6"), ("BinaryMode", "false"),
            ("SelectedPaymentMethodsItems", "1"), ("SelectedPaymentMethodsItems", "7"), ("SelectedPaymentTypesItems", "4"));

        var (order, location) = await _host.CheckoutAsync();

        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(210m, order.OrderTotal);
        Assert.StartsWith("http://localhost/Plugins/PaymentMercadoPago/Pay?q=", location);

        var page = await GetAsync(location);
        // The preference for this order is found by its GUID. Its key is the preference id, which
        // must appear in the sandbox redirect link.
        var (id, preference) = PreferenceClient.Received.Single(p => p.Value.ExternalReference == order.OrderGuid.ToString());
        Assert.Contains($"<dd id=\"order-id\">{order.Id}</dd>", page);
        Assert.Contains("<dd id=\"order-total\">210</dd>", page);
        Assert.Contains($"https://sandbox.mercadopago.com.mx/checkout/v1/redirect?pref_id={id}", page);
        Assert.Contains("new MercadoPago(\"TEST-public\"", page);
        Assert.Contains("locale: \"es-MX\"", page);

        var item = Assert.Single(preference.Items);
        // The preference has one item that carries the whole order total with quantity 1, in MXN,
        // titled with the store name and the order id.
        Assert.Equal((210m, 1, "MXN", $"Example store Order {order.Id}"), (item.UnitPrice, item.Quantity, item.CurrencyId, item.Title));
        Assert.Equal(6, preference.PaymentMethods.Installments);
        Assert.Equal(["visa", "oxxo"], preference.PaymentMethods.ExcludedPaymentMethods.Select(m => m.Id));
        Assert.Equal(["ticket"], preference.PaymentMethods.ExcludedPaymentTypes.Select(t => t.Id));
        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Success", preference.BackUrls.Success);
        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Failure", preference.BackUrls.Failure);
        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Pending", preference.BackUrls.Pending);
        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Notify", preference.NotificationUrl);
        Assert.Equal("approved", preference.AutoReturn);
        Assert.False(preference.BinaryMode);
    }

    [Fact]
    public async Task A_pay_query_whose_base64_holds_padding_goes_out_url_encoded_and_reaches_Pay_intact()
    {
        // Base64 taken over Base64 text never holds '+' or '/'; the character of its own that a
        // query must escape is the '=' padding, which this order total's length brings.
        await _host.SaveSandboxAsync(("AdditionalFee", "11800.55"));
        // A fee of 11800.55 changes the order total so that the q value ends in '=' padding.
        var (order, location) = await _host.CheckoutAsync();
        Assert.Contains('=', Query(location));

        var response = await _host.Browser.GetAsync(location);

        // In the raw location the padding must be escaped rather than literal, and Pay must still
        // find the order.
        Assert.DoesNotContain('=', location[(location.IndexOf("?q=") + 3)..]);
        Assert.Contains($"<dd id=\"order-id\">{order.Id}</dd>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Pay_with_a_changed_query_or_for_another_customers_order_goes_to_Error()
    {
        await _host.SaveSandboxAsync();
        var (_, location) = await _host.CheckoutAsync();
        var q = Query(location).ToCharArray();
        // Flipping the middle character between 'A' and 'B' changes exactly one character.
        // UrlEncode re-escapes the value, so only that change differs from the issued query.
        q[q.Length / 2] = q[q.Length / 2] == 'A' ? 'B' : 'A';

        var changed = await _host.Browser.GetAsync(Plugin + "Pay?q=" + HttpUtility.UrlEncode(new string(q)));
        ((WorkContext)_host.Get<IWorkContext>()).CurrentCustomer = new Customer { Id = 2 };
        // This is the same valid link, but the current customer is now id 2, not the customer who
        // placed the order.
        var otherCustomer = await _host.Browser.GetAsync(location);

        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Error", changed.Headers.Location?.ToString());
        Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Error", otherCustomer.Headers.Location?.ToString());
        Assert.Contains("An error occurred while processing the payment.", await GetAsync(Plugin + "Error"));
    }

    [Fact]
    public async Task Success_marks_the_order_paid_and_complete_and_goes_to_the_completed_page()
    {
        await _host.SaveSandboxAsync();
        var (order, _) = await _host.CheckoutAsync();

        // This is the approved return. payment_id and payment_type must end up as the order's
        // authorization transaction id and code.
        var response = await _host.Browser.GetAsync(
            $"{Plugin}Success?payment_id=1234&status=approved&external_reference={order.OrderGuid}&payment_type=credit_card");

        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location?.ToString());
        Assert.Equal((PaymentStatus.Paid, OrderStatus.Complete), (order.PaymentStatus, order.OrderStatus));
        Assert.Equal(("1234", "credit_card"), (order.AuthorizationTransactionId, order.AuthorizationTransactionCode));
        var page = await GetAsync(response.Headers.Location.ToString());
        Assert.Contains("<span id=\"payment-status\">Paid</span>", page);
        Assert.Contains("<li>Order completed successfully (MercadoPago).</li>", page);
    }

    [Fact]
    public async Task Success_and_Pending_without_a_guid_reference_go_to_Error()
    {
        // Both pages are tried, once with no reference and once with a non-GUID reference: four
        // requests, and every one must redirect to Error. No checkout runs, so no order exists.
        foreach (var page in new[] { "Success", "Pending" })
            foreach (var reference in new[] { "", "&external_reference=not-a-guid" })
            {
                var response = await _host.Browser.GetAsync($"{Plugin}{page}?payment_id=1&status=pending{reference}");
                Assert.Equal("http://localhost/Plugins/PaymentMercadoPago/Error", response.Headers.Location?.ToString());
            }
    }

    [Fact]
    public async Task Pending_adds_the_pending_note_and_goes_to_the_completed_page()
    {
        await _host.SaveSandboxAsync();
        var (order, _) = await _host.CheckoutAsync();

        // The note must record the status and the payment id 555 given in the query.
        var response = await _host.Browser.GetAsync($"{Plugin}Pending?payment_id=555&status=pending&external_reference={order.OrderGuid}");

        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location?.ToString());
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        var note = Assert.Single(await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));
        Assert.Equal("Order pending payment (Pending). PaymentId: 555", note.Note);
    }

    [Fact]
    public async Task Failure_shows_the_order_id_and_the_error_view_for_an_unknown_order()
    {
        await _host.SaveSandboxAsync();
        var (order, _) = await _host.CheckoutAsync();

        // A known GUID shows the order id. A random GUID matches no order and renders the error
        // view instead.
        var known = await GetAsync($"{Plugin}Failure?status=rejected&external_reference={order.OrderGuid}");
        var unknown = await GetAsync($"{Plugin}Failure?status=rejected&external_reference={Guid.NewGuid()}");

        Assert.Contains("Payment was not completed.", known);
        Assert.Contains($"<span id=\"order-id\">{order.Id}</span>", known);
        Assert.Contains("id=\"payment-error\"", unknown);
    }

    [Fact]
    public async Task Retry_is_refused_for_an_order_younger_than_5_seconds()
    {
        await _host.SaveSandboxAsync();
        var (order, _) = await _host.CheckoutAsync();

        // A retry right after checkout falls inside the 5-second window and goes back to the
        // completed page. Moving CreatedOnUtc back 6 seconds puts the order past the window, and
        // the retry gets a new Pay link.
        var young = await _host.PostAsync($"/checkout/retry/{order.Id}");
        order.CreatedOnUtc = DateTime.UtcNow.AddSeconds(-6);
        var older = await _host.PostAsync($"/checkout/retry/{order.Id}");

        Assert.Equal($"/checkout/completed/{order.Id}", young.Headers.Location?.ToString());
        Assert.StartsWith("http://localhost/Plugins/PaymentMercadoPago/Pay?q=", older.Headers.Location?.ToString());
    }

    [Fact]
    public async Task Capture_refund_void_and_recurring_calls_answer_their_errors()
    {
        using var scope = _host.Services.CreateScope();
        var method = scope.ServiceProvider.GetRequiredService<IPaymentMethod>();

        // Each unsupported operation answers with exactly one error text, so its Success is false.
        Assert.Equal(["Capture method not supported"], (await method.CaptureAsync(new())).Errors);
        Assert.Equal(["Refund method not supported"], (await method.RefundAsync(new())).Errors);
        Assert.Equal(["Void method not supported"], (await method.VoidAsync(new())).Errors);
        Assert.Equal(["Recurring payment not supported"], (await method.ProcessRecurringPaymentAsync(new())).Errors);
        Assert.Equal(["Recurring payment not supported"], (await method.CancelRecurringPaymentAsync(new())).Errors);
    }
}

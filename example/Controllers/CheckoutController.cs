// The host's part: what nopCommerce's checkout does with a payment method, and no more.

using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.MercadoPago;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Example.Controllers;

/// <summary>
/// With the method hidden, Index fills only CartTotal: Method and Description are null and Fee is
/// 0, so the view must handle a page with no payment method.
/// </summary>
public record CheckoutPage(decimal CartTotal, IPaymentMethod Method, string Description, decimal Fee);

public class CheckoutController(IPaymentPluginManager paymentPluginManager, IOrderService orderService,
    IStoreContext storeContext, IWorkContext workContext) : Controller
{
    /// <summary>The current customer's cart: two items at 100.</summary>
    public static readonly List<ShoppingCartItem> Cart = [new() { Quantity = 2, UnitPrice = 100m }];

    /// <summary>
    /// Cart is static, so every request and controller instance reads the same list; for its one
    /// line, 2 × 100 gives 200.
    /// </summary>
    private static decimal CartTotal => Cart.Sum(item => item.UnitPrice * item.Quantity);

    /// <summary>
    /// Each action loads the method anew by Default.SystemName.
    /// </summary>
    private Task<IPaymentMethod> PaymentMethodAsync() => paymentPluginManager.LoadPluginBySystemNameAsync(Default.SystemName);

    [HttpGet("checkout")]
    public async Task<IActionResult> Index()
    {
        var method = await PaymentMethodAsync();
        if (await method.HidePaymentMethodAsync(Cart))
            return View(new CheckoutPage(CartTotal, null, null, 0));

        return View(new CheckoutPage(CartTotal, method,
            await method.GetPaymentMethodDescriptionAsync(), await method.GetAdditionalHandlingFeeAsync(Cart)));
    }

    [HttpPost("checkout/confirm")]
    public async Task<IActionResult> Confirm()
    {
        var method = await PaymentMethodAsync();
        var form = await Request.ReadFormAsync();
        var errors = await method.ValidatePaymentFormAsync(form);
        if (errors.Count > 0)
            return BadRequest(string.Join("; ", errors));

        // The payment info is built from the same form that just passed validation; if processing
        // fails, the action returns before any order is stored.
        var result = await method.ProcessPaymentAsync(await method.GetPaymentInfoAsync(form));
        if (!result.Success)
            return BadRequest(string.Join("; ", result.Errors));

        // The total is worked out again here, not read from the page: for the 200 cart and, say, a
        // fee of 10, OrderTotal is 210. The payment status is whatever ProcessPaymentAsync
        // reported.
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
            CustomerId = (await workContext.GetCurrentCustomerAsync()).Id,
            OrderTotal = CartTotal + await method.GetAdditionalHandlingFeeAsync(Cart),
            PaymentMethodSystemName = method.PluginDescriptor.SystemName,
            PaymentStatus = result.NewPaymentStatus,
            OrderStatus = OrderStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
        await orderService.InsertOrderAsync(order);

        // The payment method redirects the shopper itself.
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return new EmptyResult();
    }

    [HttpPost("checkout/retry/{orderId:int}")]
    public async Task<IActionResult> Retry(int orderId)
    {
        var method = await PaymentMethodAsync();
        var order = await orderService.GetOrderByIdAsync(orderId);
        // A missing order, or one the method will not post-process again, goes to the named
        // CheckoutCompleted route with the same id instead of an error.
        if (order is null || !await method.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("CheckoutCompleted", new { orderId });

        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return new EmptyResult();
    }

    /// <summary>
    /// Has no route attribute; it is reached through the CheckoutCompleted route that Program maps,
    /// and the view gets the order paired with its notes.
    /// </summary>
    public async Task<IActionResult> Completed(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order is null)
            return NotFound();

        return View((order, await orderService.GetOrderNotesByOrderIdAsync(orderId)));
    }
}

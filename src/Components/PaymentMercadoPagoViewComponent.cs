/*
 * Resolves the Payments.MercadoPago payment plugin and renders the PaymentInfo view with a
 * GenericModel holding that plugin's logo URL and system name.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Payments.MercadoPago.Models;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Components;

namespace Nop.Plugin.Payments.MercadoPago.Components;

public class PaymentMercadoPagoViewComponent : NopViewComponent
{
    private readonly IPluginService _pluginService;
    private readonly IPaymentPluginManager _paymentPluginManager;

    public PaymentMercadoPagoViewComponent(
        IPluginService pluginService,
        IPaymentPluginManager paymentPluginManager)
    {
        _pluginService = pluginService;
        _paymentPluginManager = paymentPluginManager;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        // The result is used without a null check, so this plugin must be loadable whenever the
        // component runs.
        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync("Payments.MercadoPago");

        var model = new GenericModel
        {
            LogoUrl = await _pluginService.GetPluginLogoUrlAsync(paymentMethod.PluginDescriptor),
            PaymentMethodName = paymentMethod.PluginDescriptor.SystemName
        };

        // A path starting with "~/" names the view file directly instead of using the component's
        // view lookup.
        return View("~/Plugins/Payments.MercadoPago/Views/PaymentInfo.cshtml", model);
    }
}

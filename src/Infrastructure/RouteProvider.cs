/*
 * Maps six fixed paths under Plugins/PaymentMercadoPago to named routes whose names come from
 * Default: five go to the PaymentMercadoPago action of the same name, and Notify goes to the
 * Notifications controller. Program calls RegisterRoutes after mapping its area route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.MercadoPago.Infrastructure;

/// <summary>
/// Registers the pay, return and notify routes under the names in Default, at the paths that
/// PostProcessPaymentAsync and GetMercadoPagoPageUrl build.
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationPayRouteName, "Plugins/PaymentMercadoPago/Pay",
            new { controller = "PaymentMercadoPago", action = "Pay" });
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationSuccessRouteName, "Plugins/PaymentMercadoPago/Success",
            new { controller = "PaymentMercadoPago", action = "Success" });
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationFailureRouteName, "Plugins/PaymentMercadoPago/Failure",
            new { controller = "PaymentMercadoPago", action = "Failure" });
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationPendingRouteName, "Plugins/PaymentMercadoPago/Pending",
            new { controller = "PaymentMercadoPago", action = "Pending" });
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationErrorRouteName, "Plugins/PaymentMercadoPago/Error",
            new { controller = "PaymentMercadoPago", action = "Error" });
        // The only route sent to another controller: its path sits with the PaymentMercadoPago
        // ones but is served by NotificationsController. No path has placeholders, so a request
        // matches only the exact path.
        endpointRouteBuilder.MapControllerRoute(Default.ConfigurationNotifyRouteName, "Plugins/PaymentMercadoPago/Notify",
            new { controller = "Notifications", action = "Notify" });
    }
}

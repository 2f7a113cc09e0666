/*
 * Adds the plugin's gateway service and its licence service to the host's container as scoped
 * services, one instance per request scope; Program calls ConfigureServices before the app is
 * built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Plugin.Payments.MercadoPago.Licensing;
using Nop.Plugin.Payments.MercadoPago.Services;

namespace Nop.Plugin.Payments.MercadoPago.Infrastructure;

/// <summary>
/// Registers the plugin's services with the host.
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IMercadoPagoService, MercadoPagoService>();
        services.AddScoped<IMercadoPagoLicenseService, MercadoPagoLicenseService>();
    }
}

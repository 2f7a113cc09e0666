// The host's part: a plain stand-in of nopCommerce that loads the MercadoPago plugin as the host
// does (descriptor, services, routes, install) over the in-memory host services in stubs/Nop.

using System.Security.Cryptography;
using System.Text.Json;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Plugin.Payments.MercadoPago;
using Nop.Plugin.Payments.MercadoPago.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var pluginAssembly = typeof(MercadoPagoPaymentProcessor).Assembly;
// The descriptor is read once from Plugins/Payments.MercadoPago/plugin.json under the app's base
// directory; File.ReadAllText throws at startup if that file is missing.
var pluginsFolder = Path.Combine(AppContext.BaseDirectory, "Plugins");
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(
    File.ReadAllText(Path.Combine(pluginsFolder, "Payments.MercadoPago", "plugin.json")));

// AddApplicationPart lets MVC find the plugin's controllers, and the next two lines make the
// plugin's FluentValidation validators run automatically during model binding.
services.AddControllersWithViews().AddApplicationPart(pluginAssembly);
services.AddFluentValidationAutoValidation();
services.AddValidatorsFromAssembly(pluginAssembly);
services.AddHttpContextAccessor();

// One store, one customer who is the current one and may manage payment methods, English and
// Spanish, and MXN as the primary currency.
var storeService = new StoreService([new Store { Id = 1, Name = "Example store", Url = "http://localhost:5080/" }]);
var english = new Language { Id = 1, UniqueSeoCode = "en" };
var languageService = new LanguageService([english, new Language { Id = 2, UniqueSeoCode = "es" }]);
var workContext = new WorkContext(new Customer { Id = 1 }, english);
var orderService = new OrderService();
var permissionService = new PermissionService();
permissionService.Granted[StandardPermission.Configuration.MANAGE_PAYMENT_METHODS] = true;

services.AddSingleton<IStoreService>(storeService);
services.AddSingleton<IStoreContext>(new StoreContext(storeService));
services.AddSingleton<IWorkContext>(workContext);
services.AddSingleton<ILanguageService>(languageService);
services.AddSingleton<ILocalizationService>(new LocalizationService(workContext, languageService));
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<Nop.Services.Logging.ILogger, Logger>();
services.AddSingleton<INotificationService, NotificationService>();
// The same OrderService instance backs IOrderService and OrderProcessingService, so orders marked
// as paid are the ones the checkout reads back.
services.AddSingleton<IOrderService>(orderService);
services.AddSingleton<IOrderProcessingService>(new OrderProcessingService(orderService));
services.AddSingleton<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddSingleton<IPermissionService>(permissionService);
// A fresh random 32-byte key, Base64-encoded, is made on every start.
services.AddSingleton<IEncryptionService>(new EncryptionService(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
// Currency 1 is MXN, and CurrencySettings points PrimaryStoreCurrencyId at that id, so the two
// must change together.
services.AddSingleton<ICurrencyService>(new CurrencyService([new Currency { Id = 1, CurrencyCode = "MXN" }]));
services.AddSingleton(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
services.AddSingleton<IWebHelper, WebHelper>();
services.AddSingleton<IPluginService, PluginService>();
services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
// Scoped, so each request gets its own processor; ActivatorUtilities fills its constructor from
// the container, and the descriptor is set afterwards because it is not a constructor argument.
// Every instance shares the one descriptor read above.
services.AddScoped<IPaymentMethod>(provider =>
{
    var plugin = ActivatorUtilities.CreateInstance<MercadoPagoPaymentProcessor>(provider);
    plugin.PluginDescriptor = descriptor;
    return plugin;
});

// Called as the host would call INopStartup, and before Build, after which the service collection
// can no longer change.
new PluginNopStartup().ConfigureServices(services, builder.Configuration);

var app = builder.Build();

// IPaymentMethod is scoped, so installing it needs a scope of its own; this runs once, before the
// app starts serving requests.
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<IPaymentMethod>().InstallAsync();

// The plugin's descriptor and logo are served from its folder.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(pluginsFolder), RequestPath = "/Plugins" });
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");
new RouteProvider().RegisterRoutes(app);
// Retry redirects to this route by name, so its name and orderId parameter must stay as they are.
app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int}", new { controller = "Checkout", action = "Completed" });

app.Run();

public partial class Program;

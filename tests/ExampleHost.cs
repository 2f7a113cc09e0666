using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace Nop.Plugin.Payments.MercadoPago.Tests;

/// <summary>The example host in process, in the Production environment as it starts for real.</summary>
public class ExampleHost : WebApplicationFactory<Program>
{
    public const string ConfigureUrl = "/Admin/PaymentMercadoPago/Configure";

    private HttpClient _browser;
    private int _orders;

    /// <summary>One shopper's browser: it keeps cookies and does not follow redirects.</summary>
    public HttpClient Browser => _browser ??= CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Replaces host services; set before the host's first use.</summary>
    public Action<IServiceCollection> TestServices { get; set; } = _ => { };

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseEnvironment("Production").ConfigureTestServices(TestServices);

    public T Get<T>() => Services.GetRequiredService<T>();

    public Task<MercadoPagoPaymentSettings> SettingsAsync(int storeId = 0) =>
        Get<ISettingService>().LoadSettingAsync<MercadoPagoPaymentSettings>(storeId);

    public Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] fields) =>
        Browser.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));

    /// <summary>Saves the Configure form in sandbox mode with sandbox keys, the given fields replacing those.</summary>
    public async Task<string> SaveSandboxAsync(params (string Name, string Value)[] fields)
    {
        (string Name, string Value)[] sandbox = [("UseSandbox", "true"), ("PublicKeySandbox", "TEST-public"),
            ("AccessTokenSandbox", "TEST-token"), ("Installments", "3"), ("BinaryMode", "true"), ("LicenseEnforcementEnabled", "true")];
        var response = await PostAsync(ConfigureUrl, [.. sandbox.Where(d => fields.All(f => f.Name != d.Name)), .. fields]);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Confirms the cart at checkout; returns the new order and where the shopper is sent.</summary>
    public async Task<(Order Order, string Location)> CheckoutAsync()
    {
        var response = await PostAsync("/checkout/confirm");
        return (await Get<IOrderService>().GetOrderByIdAsync(++_orders), response.Headers.Location?.ToString());
    }

    public async Task<string> AntiforgeryTokenAsync(string pageUrl) =>
        Regex.Match(await Browser.GetStringAsync(pageUrl), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
}

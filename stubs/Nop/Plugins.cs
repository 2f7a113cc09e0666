// Stand-in for nopCommerce, the host program (not served by NuGet): plugins, the payment method
// contract with its request and result types, and the plugin and payment plugin managers.

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Plugins
{
    /// <summary>What the host reads from a plugin's plugin.json.</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IPluginService
    {
        Task<string> GetPluginLogoUrlAsync(PluginDescriptor pluginDescriptor);
    }

    /// <summary>Plugin files are served under Plugins/&lt;system name&gt;/ of the store.</summary>
    public class PluginService(IWebHelper webHelper) : IPluginService
    {
        public Task<string> GetPluginLogoUrlAsync(PluginDescriptor pluginDescriptor) =>
            Task.FromResult($"{webHelper.GetStoreLocation()}Plugins/{pluginDescriptor.SystemName}/logo.png");
    }
}

namespace Nop.Services.Payments
{
    using Nop.Services.Plugins;

    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    public enum PaymentMethodType
    {
        Redirection = 15
    }

    /// <summary>
    /// This stub's request has no members, unlike nopCommerce's ProcessPaymentRequest, which
    /// carries the store, the customer, the order GUID and the order total. The capture, refund,
    /// void and cancel-recurring requests below are empty here too, while nopCommerce's carry the
    /// order.
    /// </summary>
    public class ProcessPaymentRequest
    {
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
    }

    public class RefundPaymentRequest
    {
    }

    public class VoidPaymentRequest
    {
    }

    public class CancelRecurringPaymentRequest
    {
    }

    /// <summary>A payment operation's outcome: it succeeded when it holds no errors.</summary>
    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CapturePaymentResult : PaymentResult
    {
    }

    public class RefundPaymentResult : PaymentResult
    {
    }

    public class VoidPaymentResult : PaymentResult
    {
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Task<string> GetPaymentMethodDescriptionAsync();
        Type GetPublicViewComponent();
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
    }

    /// <summary>Finds, among the payment methods the host registered, the one with the system name.</summary>
    public class PaymentPluginManager(IServiceProvider serviceProvider) : IPaymentPluginManager
    {
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            Task.FromResult(serviceProvider.GetServices<IPaymentMethod>()
                .FirstOrDefault(method => method.PluginDescriptor?.SystemName == systemName));
    }
}

// Stand-in for nopCommerce, the host program (not served by NuGet): plain in-memory
// implementations of the host services the plugin calls. Nothing is kept past the process.

using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }

    /// <summary>The current store is the first one; the admin's store scope is all stores until set.</summary>
    public class StoreContext(Nop.Services.Stores.StoreService storeService) : IStoreContext
    {
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// This stub always returns the first store, while nopCommerce picks the store whose host
        /// matches the request.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(storeService.Stores[0]);

        /// <summary>
        /// This stub returns whatever was set, even with one store, while nopCommerce reads the
        /// value from the customer's attributes and gives 0 when there are fewer than two stores.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(ActiveStoreScopeConfiguration);
    }

    public class WorkContext(Customer customer, Language language) : IWorkContext
    {
        public Customer CurrentCustomer { get; set; } = customer;
        public Language WorkingLanguage { get; set; } = language;

        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(CurrentCustomer);

        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(WorkingLanguage);
    }
}

namespace Nop.Services.Stores
{
    public class StoreService(IList<Store> stores) : IStoreService
    {
        public IList<Store> Stores { get; } = stores;

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(Stores.FirstOrDefault(s => s.Id == storeId));
    }
}

namespace Nop.Services.Configuration
{
    /// <summary>
    /// Keeps each setting as a "Class.Property" row per store. A store's load takes the store's own
    /// row where there is one and the all-stores row (store 0) otherwise.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly ConcurrentDictionary<(string Key, int StoreId), object> _rows = new();

        private static string Key<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            Key<T>(((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> Properties<T>() =>
            typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite);

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in Properties<T>())
            {
                var key = Key<T>(property.Name);
                if (_rows.TryGetValue((key, storeId), out var value) || storeId > 0 && _rows.TryGetValue((key, 0), out value))
                    property.SetValue(settings, value);
            }
            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties<T>())
                _rows[(Key<T>(property.Name), storeId)] = property.GetValue(settings);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            _rows[(Key(keySelector), storeId)] = keySelector.Compile()(settings);
            return Task.CompletedTask;
        }

        /// <summary>Saves for the store when asked to override it or on all stores; otherwise drops the store's own row.</summary>
        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);
            _rows.TryRemove((Key(keySelector), storeId), out _);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_rows.ContainsKey((Key(keySelector), storeId)));

        /// <summary>Nothing is cached in memory, so there is nothing to clear.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public class LanguageService(IList<Language> languages) : ILanguageService
    {
        public Task<IList<Language>> GetAllLanguagesAsync() => Task.FromResult(languages);
    }

    /// <summary>Resources per language, read in the working language; an unknown key reads as itself.</summary>
    public class LocalizationService(IWorkContext workContext, ILanguageService languageService) : ILocalizationService
    {
        private readonly ConcurrentDictionary<(int LanguageId, string Key), string> _resources = new();

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = await workContext.GetWorkingLanguageAsync();
            return _resources.TryGetValue((language?.Id ?? 0, resourceKey.ToLowerInvariant()), out var value) ? value : resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? [languageId.Value]
                : (await languageService.GetAllLanguagesAsync()).Select(l => l.Id).ToList();
            foreach (var id in languageIds)
                foreach (var (key, value) in resources)
                    _resources[(id, key.ToLowerInvariant())] = value;
        }
    }
}

namespace Nop.Services.Logging
{
    public record LogEntry(string Level, string Message, Exception Exception);

    /// <summary>Keeps every entry readable in <see cref="Entries"/>.</summary>
    public class Logger : ILogger
    {
        public ConcurrentQueue<LogEntry> Entries { get; } = new();

        public Task WarningAsync(string message, Exception exception = null)
        {
            Entries.Enqueue(new LogEntry("Warning", message, exception));
            return Task.CompletedTask;
        }

        public Task ErrorAsync(string message, Exception exception = null)
        {
            Entries.Enqueue(new LogEntry("Error", message, exception));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public class NotificationService : INotificationService
    {
        public ConcurrentQueue<string> Notifications { get; } = new();

        public void SuccessNotification(string message) => Notifications.Enqueue("Success: " + message);

        public void ErrorNotification(string message) => Notifications.Enqueue("Error: " + message);
    }
}

namespace Nop.Services.Orders
{
    public class OrderService : IOrderService
    {
        private readonly ConcurrentDictionary<int, Order> _orders = new();
        private readonly ConcurrentQueue<OrderNote> _notes = new();

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_orders.GetValueOrDefault(orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(_orders.Values.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task InsertOrderAsync(Order order)
        {
            lock (_orders)
            {
                order.Id = _orders.Count + 1;
                _orders[order.Id] = order;
            }
            return Task.CompletedTask;
        }

        public Task UpdateOrderAsync(Order order)
        {
            _orders[order.Id] = order;
            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _notes.Enqueue(orderNote);
            return Task.CompletedTask;
        }

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            Task.FromResult<IList<OrderNote>>(_notes.Where(n => n.OrderId == orderId).ToList());
    }

    public class OrderProcessingService(IOrderService orderService) : IOrderProcessingService
    {
        /// <summary>
        /// This stub refuses only an order that is already Paid, while nopCommerce also refuses
        /// cancelled orders and orders already refunded or voided.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) => order.PaymentStatus != PaymentStatus.Paid;

        public Task MarkOrderAsPaidAsync(Order order)
        {
            // This stub sets the fields and leaves the order Processing. nopCommerce throws when
            // the order cannot be marked paid, adds an order note and then settles the order
            // status, which can reach Complete.
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            order.OrderStatus = OrderStatus.Processing;
            return orderService.UpdateOrderAsync(order);
        }
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        /// <summary>
        /// This stub takes a percentage of the summed unit price times quantity, rounded to two
        /// places (200 at 3 gives 6.00), while nopCommerce takes it of the cart total without the
        /// payment fee.
        /// </summary>
        public Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            Task.FromResult(usePercentage
                ? Math.Round(cart.Sum(item => item.UnitPrice * item.Quantity) * fee / 100, 2)
                : fee);
    }
}

namespace Nop.Services.Security
{
    /// <summary>Grants the current customer exactly the permission names in <see cref="Granted"/>.</summary>
    public class PermissionService : IPermissionService
    {
        public ConcurrentDictionary<string, bool> Granted { get; } = new();

        public Task<bool> AuthorizeAsync(string permissionSystemName) =>
            Task.FromResult(Granted.GetValueOrDefault(permissionSystemName));
    }

    /// <summary>AES with a key derived from the one the host gives; each text gets its own IV.</summary>
    public class EncryptionService(string encryptionKey) : IEncryptionService
    {
        private readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes(encryptionKey));

        public string EncryptText(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }

        public string DecryptText(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = _key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}

namespace Nop.Services.Directory
{
    public class CurrencyService(IList<Currency> currencies) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) =>
            Task.FromResult(currencies.FirstOrDefault(c => c.Id == currencyId));
    }
}

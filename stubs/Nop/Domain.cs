// Stand-in for nopCommerce, the host program (not served by NuGet): the domain types the plugin
// reads and writes, with the members its callers use.

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties the setting service stores.</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language
    {
        public int Id { get; set; }
        public string UniqueSeoCode { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency
    {
        public int Id { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CurrencySettings : Nop.Core.Configuration.ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Paid = 30
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30
    }

    public class Order
    {
        public int Id { get; set; }
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public bool Deleted { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
    }

    public class OrderNote
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>A cart line; the stand-in keeps the unit price on it so a cart total can be worked out.</summary>
    public class ShoppingCartItem
    {
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}

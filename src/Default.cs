/*
 * Gathers the plugin's fixed strings and pick lists in one static class: route names, a system
 * name, type labels, view paths, and two Id/Text/Value lists of payment choices. The string
 * members are expression-bodied, so each read returns the same literal and no state is stored. The
 * two lists are static, settable and mutable, so every caller shares one instance and any change
 * to it.
 */
using System.Collections.Generic;
using Nop.Plugin.Payments.MercadoPago.Models;

namespace Nop.Plugin.Payments.MercadoPago
{
    public static class Default
    {
        #region Properties

        /// <summary>
        /// Each route name is "Plugin.Payments.MercadoPago." followed by one word. For every route
        /// except Pay, that word equals one of the Type strings below; for example, the Notify
        /// route ends in TypeNotify's "Notify".
        /// </summary>
        public static string ConfigurationPayRouteName => "Plugin.Payments.MercadoPago.Pay";

        public static string ConfigurationErrorRouteName => "Plugin.Payments.MercadoPago.Error";

        public static string ConfigurationSuccessRouteName => "Plugin.Payments.MercadoPago.Success";

        public static string ConfigurationFailureRouteName => "Plugin.Payments.MercadoPago.Failure";

        public static string ConfigurationPendingRouteName => "Plugin.Payments.MercadoPago.Pending";
        
        public static string ConfigurationNotifyRouteName => "Plugin.Payments.MercadoPago.Notify";

        public static string SystemName => "Payments.MercadoPago";

        public static string TypeNotify => "Notify";

        public static string TypeSuccess => "Success";

        public static string TypeFailure => "Failure";

        public static string TypePending => "Pending";

        public static string TypeError => "Error";

        /// <summary>
        /// Both view paths are application-relative ("~") and sit under a Plugins folder whose name
        /// matches SystemName, "Payments.MercadoPago".
        /// </summary>
        public static string ErrorViewPath => "~/Plugins/Payments.MercadoPago/Views/Error.cshtml";

        public static string FailureViewPath => "~/Plugins/Payments.MercadoPago/Views/Failure.cshtml";

        /// <summary>
        /// Id 0 is the "Seleccione" placeholder with an empty Value, so a selection that leaves it
        /// chosen yields an empty gateway code. Value, not Text, is the code sent to the gateway,
        /// and it is sent exactly as written, so each one is the gateway's lowercase payment method id.
        /// </summary>
        public static List<GenericDataModel> PaymentMethods { get; set; } = new List<GenericDataModel>()
        {
            new(){ Id=0, Text="Seleccione", Value=""},
            new(){ Id=1, Text="Visa", Value="visa" },
            new() { Id=2, Text="Mastercard", Value="master" },
            new() { Id=3, Text="American Express", Value="amex" },
            new() { Id=4, Text="Visa Débito", Value="debvisa" },
            new() { Id=5, Text="Mastercard Débito", Value="debmaster" },
            new() { Id=6, Text="Tarjeta Mercado Pago", Value="mercadopagocard" },
            new() { Id=7, Text="Oxxo", Value="oxxo" },
            new() { Id=8, Text="PayCash", Value="paycash" },
            new() { Id=9, Text="BBVA Bancomer", Value="bancomer" },
            new() { Id=10, Text="Banamex", Value="banamex" },
            new() { Id=11, Text="Santander", Value="serfin" },
            new() { Id=12, Text="Dinero en cuenta", Value="account_money"  },
            new() { Id=13, Text="Bitcoin", Value="bitcoin" },
            new() { Id=14, Text="Paypal", Value="paypal" }
        };

        /// <summary>
        /// This list has the same shape as PaymentMethods: Id 0 is the "Seleccione" placeholder
        /// with an empty Value, and Ids 1–8 carry the codes. "account_money" is a Value in both
        /// lists, so a lookup by Value alone cannot tell which list an entry came from.
        /// </summary>
        public static List<GenericDataModel> PaymentTypes { get; set; } = new List<GenericDataModel>()
        {
            new(){ Id=0, Text="Seleccione", Value=""},
            new() { Id=1, Text="Tarjetas crédito", Value="credit_card" },
            new() { Id=2, Text="Tarjetas débito", Value="debit_card" },
            new() { Id=3, Text="Tarjeta Mercado Pago", Value="prepaid_card" },
            new() { Id=4, Text="Oxxo, PayCash", Value="ticket" },
            new() { Id=5, Text="Bancos(BBVA, Banamex, santander)", Value="atm" },
            new() { Id=6, Text="Dinero en cuenta", Value="account_money" },
            new() { Id=7, Text="Bitcoin", Value="digital_currency" },
            new() { Id=8, Text="Paypal", Value="digital_wallet" }
        };
        
        #endregion

        #region Nested

        /// <summary>
        /// The enum has two members, and their names pair them with PaymentMethods and
        /// PaymentTypes, but nothing in this class links the enum to either list.
        /// </summary>
        public enum ExcludeType
        {
            PAYMENT_METHOD,
            PAYMENT_TYPE,
        }

        #endregion
    }
}

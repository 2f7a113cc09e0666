using MercadoPago.Client.Preference;

namespace Nop.Plugin.Payments.MercadoPago.Extensions;

public static class ListExtensions
{
    /// <summary>
    /// Parses each entry as a number. Entries that are not numbers, such as the "" that an empty
    /// setting splits into, are skipped.
    /// </summary>
    public static List<int> ConvertListStringToListInt(this List<string> list)
    {
        var result = new List<int>();
        foreach (var item in list)
            if (int.TryParse(item, out var id))
                result.Add(id);
        return result;
    }

    /// <summary>
    /// Maps stored ids to the gateway codes of their entries in Default.PaymentMethods (Item1, for
    /// PAYMENT_METHOD) or Default.PaymentTypes (Item2, for PAYMENT_TYPE); the list not asked for
    /// stays empty.
    /// </summary>
    public static (List<PreferencePaymentMethodRequest>, List<PreferencePaymentTypeRequest>) GetListExludePayments(
        this List<string> ids, Default.ExcludeType type)
    {
        var source = type == Default.ExcludeType.PAYMENT_METHOD ? Default.PaymentMethods : Default.PaymentTypes;
        var codes = ids.ConvertListStringToListInt()
            .Select(id => source.FirstOrDefault(entry => entry.Id == id))
            .Where(entry => entry != null)
            .Select(entry => entry.Value)
            .ToList();

        return type == Default.ExcludeType.PAYMENT_METHOD
            ? (codes.Select(code => new PreferencePaymentMethodRequest { Id = code }).ToList(), new())
            : (new(), codes.Select(code => new PreferencePaymentTypeRequest { Id = code }).ToList());
    }
}

namespace Nop.Plugin.Payments.MercadoPago.Models;

/// <summary>
/// One entry of a selectable list: Id is what the settings store, Value the gateway's code.
/// </summary>
public class GenericDataModel
{
    public int Id { get; set; }
    public string Text { get; set; }
    public string Value { get; set; }
}

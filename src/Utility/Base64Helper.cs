/*
 * Converts between UTF-8 text and Base64. The pay-link code uses it as the outer encoding layer
 * around StringCipher output.
 */
using System.Text;

namespace Nop.Plugin.Payments.MercadoPago.Utility;

public static class Base64Helper
{
    public static string Base64Encode(string plainText)
    {
        var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(plainTextBytes);
    }

    public static string Base64Decode(string base64EncodedData)
    {
        var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
        return Encoding.UTF8.GetString(base64EncodedBytes);
    }
}

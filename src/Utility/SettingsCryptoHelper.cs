using Nop.Services.Security;

namespace Nop.Plugin.Payments.MercadoPago.Utility;

/// <summary>
/// Wrapper around nopCommerce's IEncryptionService for storing MercadoPago
/// secrets in the settings table.
/// </summary>
public static class SettingsCryptoHelper
{
    public static string EncryptSetting(IEncryptionService encryptionService, string value)
    {
        // Null or empty values pass through unchanged, so unset keys stay empty.
        if (string.IsNullOrEmpty(value)) return value;
        return encryptionService.EncryptText(value);
    }

    public static string DecryptSetting(IEncryptionService encryptionService, string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Any exception returns the stored text unchanged. A value encrypted under another key
        // therefore comes back as ciphertext.
        try
        {
            return encryptionService.DecryptText(value);
        }
        catch
        {
            // Pre-existing plaintext row (e.g. after upgrade) — return as-is.
            return value;
        }
    }
}

/*
 * Encrypts text with AES-CBC under a key derived from a passphrase by PBKDF2-SHA256 over 100000
 * iterations. Encrypt draws a fresh random 16-byte salt and IV for each call and returns Base64 of
 * salt, IV and ciphertext in that order. Decrypt reads that layout back and derives the same key
 * from the stored salt. The same plaintext therefore encrypts differently each time, and
 * decryption needs only the passphrase.
 */
using System.Security.Cryptography;
using System.Text;

namespace Nop.Plugin.Payments.MercadoPago.Utility;

public static class StringCipher
{
    /// <summary>
    /// This constant is used to determine the keysize of the encryption algorithm in bits.
    /// We divide this by 8 within the code below to get the equivalent number of bytes.
    /// </summary>
    private const int KEYSIZE = 128;

    /// <summary>
    /// This constant determines the number of iterations for the password bytes generation function.
    /// </summary>
    private const int DERIVATION_ITERATIONS = 100000;

    public static string Encrypt(string plainText, string passPhrase)
    {
        // Salt and IV must each be 16 bytes, because Decrypt splits the buffer at KEYSIZE / 8 = 16
        // and 32.
        var saltStringBytes = GenerateRandomEntropy();
        var ivStringBytes = GenerateRandomEntropy();
        var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
        using var password = new Rfc2898DeriveBytes(
            passPhrase, saltStringBytes,
            DERIVATION_ITERATIONS, HashAlgorithmName.SHA256);
        // 128 / 8 = 16 key bytes selects AES-128; the key size is not set, so it follows the key
        // passed to CreateEncryptor.
        var keyBytes = password.GetBytes(KEYSIZE / 8);
        using var symmetricKey = Aes.Create();
        // KEYSIZE also sets the block size, and 128 bits is the only block size AES accepts.
        symmetricKey.BlockSize = KEYSIZE;
        symmetricKey.Mode = CipherMode.CBC;
        symmetricKey.Padding = PaddingMode.PKCS7;
        using var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes);
        using var memoryStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(plainTextBytes);
            cryptoStream.FlushFinalBlock();
            // Layout: bytes 0–15 salt, 16–31 IV, then ciphertext. Example: a 20-byte plaintext
            // pads to 32 bytes, giving 64 bytes and 88 Base64 characters.
            var cipherTextBytes = saltStringBytes;
            cipherTextBytes = [.. cipherTextBytes, .. ivStringBytes];
            cipherTextBytes = [.. cipherTextBytes, .. memoryStream.ToArray()];
            memoryStream.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(cipherTextBytes);
        }
    }

    public static string Decrypt(string cryptText, string passPhrase)
    {
        var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cryptText);
        // The layout only works if the input came from Encrypt; a different passphrase derives a
        // different key and usually fails on PKCS7 padding with a CryptographicException.
        var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(KEYSIZE / 8).ToArray();
        var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(KEYSIZE / 8).Take(KEYSIZE / 8).ToArray();
        var cipherTextBytes = cipherTextBytesWithSaltAndIv
                              .Skip((KEYSIZE / 8) * 2)
                              .Take(cipherTextBytesWithSaltAndIv.Length - ((KEYSIZE / 8) * 2))
                              .ToArray();
        // Uses the same iteration count and hash as Encrypt; changing either on one side only
        // makes old tokens undecryptable.
        using var password = new Rfc2898DeriveBytes(
            passPhrase, saltStringBytes,
            DERIVATION_ITERATIONS, HashAlgorithmName.SHA256);
        var keyBytes = password.GetBytes(KEYSIZE / 8);
        using var symmetricKey = Aes.Create();
        symmetricKey.BlockSize = KEYSIZE;
        symmetricKey.Mode = CipherMode.CBC;
        symmetricKey.Padding = PaddingMode.PKCS7;
        using var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes);
        using var memoryStream = new MemoryStream(cipherTextBytes);
        using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
        using var plainTextMemory = new MemoryStream();
        // Reading to the end strips the PKCS7 padding, so the result is the original UTF-8 bytes.
        cryptoStream.CopyTo(plainTextMemory);
        var plainTextBytes = plainTextMemory.ToArray();
        return Encoding.UTF8.GetString(plainTextBytes);
    }

    public static byte[] GenerateRandomEntropy()
    {
        // Fixed at 16 bytes to match the salt and IV widths that Decrypt expects.
        var randomBytes = new byte[16];
        using var rngCsp = RandomNumberGenerator.Create();
        rngCsp.GetBytes(randomBytes);
        return randomBytes;
    }
}

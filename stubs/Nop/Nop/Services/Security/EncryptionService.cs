// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Security.Cryptography;
using System.Text;

namespace Nop.Services.Security;

/// <summary>AES encryption of stored secrets with the store's key; the text is base64 of IV and cipher.</summary>
public class EncryptionService : IEncryptionService
{
    private readonly string _encryptionKey;

    public EncryptionService(string encryptionKey)
    {
        _encryptionKey = encryptionKey;
    }

    private Aes CreateAes(string encryptionPrivateKey)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(encryptionPrivateKey) ? _encryptionKey : encryptionPrivateKey));
        return aes;
    }

    public string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = CreateAes(encryptionPrivateKey);
        // nopCommerce encrypts with TripleDES keyed by the key's own characters, so text encrypted
        // there and text encrypted by this stub cannot be decrypted by the other.
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public string DecryptText(string cipherText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        using var aes = CreateAes(encryptionPrivateKey);
        var data = Convert.FromBase64String(cipherText);
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}

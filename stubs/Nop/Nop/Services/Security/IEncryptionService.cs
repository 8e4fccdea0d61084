// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Security;

public interface IEncryptionService
{
    string EncryptText(string plainText, string encryptionPrivateKey = "");

    string DecryptText(string cipherText, string encryptionPrivateKey = "");
}

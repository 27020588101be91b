using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts the save file's text with AES under a key and IV held here, so what Encrypt writes,
/// Decrypt reads back.
/// </summary>
public class SimpleAESEncryptor
{
    private static readonly byte[] _key = Encoding.UTF8.GetBytes("GridIdleSaveKey-0123456789abcdef");
    private static readonly byte[] _iv = Encoding.UTF8.GetBytes("GridIdleSaveIV-0");

    public byte[] Encrypt(string plainText)
    {
        using (var aes = Aes.Create())
        using (var encryptor = aes.CreateEncryptor(_key, _iv))
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        }
    }

    public string Decrypt(byte[] encryptedBytes)
    {
        using (var aes = Aes.Create())
        using (var decryptor = aes.CreateDecryptor(_key, _iv))
        {
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length));
        }
    }
}

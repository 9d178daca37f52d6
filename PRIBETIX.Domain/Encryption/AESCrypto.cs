/*
 * Encrypts and decrypts short strings with AES, producing and accepting Base64 text. Both methods
 * derive the key and IV from the single salt argument, which serves as the PBKDF2 password and, as
 * UTF-8 bytes, as its salt too. Decrypt therefore reverses Encrypt only when given the same salt
 * string. No key or IV is stored with the output.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRIBETIX.Domain.Encryption;

/// <summary>
/// Only use it for small text.
/// </summary>
public class AESCrypto
{
    public static string Encrypt(string strToEncrypt, string salt)
    {
        byte[] data = Encoding.UTF8.GetBytes(strToEncrypt);
        byte[] salt_ = Encoding.UTF8.GetBytes(salt);
        var retVal = string.Empty;
        using (Aes aes = new AesManaged())
        {
            using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(salt, salt_))
            {
                // The first legal size entry for AES gives 128-bit blocks and a 256-bit key, so 32
                // key bytes and then 16 IV bytes are drawn below.
                aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
                aes.KeySize = aes.LegalKeySizes[0].MaxSize;
                // The key must be drawn before the IV from the same derive-bytes stream; Decrypt
                // repeats this exact order, and changing it in either method stops existing
                // ciphertext from decrypting.
                aes.Key = rfc.GetBytes(aes.KeySize / 8);
                // Because the IV comes from the salt, equal plaintext and salt always give equal
                // Base64 output.
                aes.IV = rfc.GetBytes(aes.BlockSize / 8);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(data, 0, data.Length);
                            cryptoStream.Flush();
                            // Closing writes the final padded block into memoryStream, so ToArray
                            // must come after it. An empty input still yields one 16-byte block.
                            cryptoStream.Close();
                            retVal = System.Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
        }

        return retVal;
    }

    public static string Decrypt(string strToDecrypt, string salt)
    {
        // Throws FormatException when the input is not valid Base64.
        byte[] encrypted = System.Convert.FromBase64String(strToDecrypt);
        byte[] salt_ = Encoding.UTF8.GetBytes(salt);
        string retVal = string.Empty;
        using (Aes aes = new AesManaged())
        {
            using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(salt, salt_))
            {
                aes.BlockSize = aes.LegalBlockSizes[0].MaxSize;
                aes.KeySize = aes.LegalKeySizes[0].MaxSize;
                aes.Key = rfc.GetBytes(aes.KeySize / 8);
                aes.IV = rfc.GetBytes(aes.BlockSize / 8);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(encrypted, 0, encrypted.Length);
                            cryptoStream.Flush();
                            // Closing flushes the last block and strips its padding, so the buffer
                            // holds only the original UTF-8 bytes.
                            cryptoStream.Close();
                            var buffer = memoryStream.ToArray();
                            retVal = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
        }
        return retVal;
    }
}

/*
 * Applies the RC4 stream cipher to the array in place: the first loop mixes the key into a
 * 256-byte state, and the second XORs each data byte with the next keystream byte.
 */
namespace PRIBETIX.Domain.Utils;

public class RC4Utils
{
    /// <summary>
    /// RC4 in place: the same call encrypts and decrypts.
    /// </summary>
    public void EncryptOrDecryptRC4(ref byte[] data, byte[] key)
    {
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            // The key repeats cyclically over the 256 rounds, and an empty key makes this modulo
            // throw DivideByZeroException.
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xFF;
            j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            data[n] ^= s[(s[i] + s[j]) & 0xFF];
        }
    }
}

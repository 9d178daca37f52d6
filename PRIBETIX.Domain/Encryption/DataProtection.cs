/*
 * Protects strings with Windows DPAPI in CurrentUser scope, so only the same user account can
 * unprotect them, passing through UTF-16 bytes and Base64.
 */
using PRIBETIX.Shared.Extensions;
using System;
using System.Security.Cryptography;
using System.Text;

namespace PRIBETIX.Domain.Encryption;

public static class DataProtection
{
    public static string Encrypt(string text)
    {
        // Null or empty input and any failure below both return null, so callers cannot tell a
        // failure from empty input.
        if (text.IsNullOrEmpty()) return null;
        try
        {
            var data = Encoding.Unicode.GetBytes(text);

            var encrytedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(encrytedData);
        }
        catch (Exception )
        {
            return null;
        }
    }

    public static string Decrypt(string cipher)
    {
        // Invalid Base64, data protected under another user, or corrupt data all reach the catch
        // and return null.
        if (cipher.IsNullOrEmpty()) return null;
        try
        {
            var data = Convert.FromBase64String(cipher);

            var decryptedData = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

            return Encoding.Unicode.GetString(decryptedData);
        }
        catch (Exception )
        {
            return null;
        }
    }
}

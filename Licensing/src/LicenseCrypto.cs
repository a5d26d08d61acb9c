/*
 * Wraps Windows DPAPI in CurrentUser scope so license text round-trips as Base64; Encrypt and
 * Decrypt must get the same secret, which serves as the extra entropy.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Licensing
{
    public static class LicenseCrypto
    {
        public static string Encrypt(string plainText, string secret)
        {
            // A null secret falls back to a fixed literal, so callers passing null on both sides
            // still match.
            byte[] salt = Encoding.UTF8.GetBytes(secret ?? "DefaultSecret");
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = ProtectedData.Protect(plainBytes, salt, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Decrypt(string cipherText, string secret)
        {
            try
            {
                byte[] salt = Encoding.UTF8.GetBytes(secret ?? "DefaultSecret");
                byte[] encryptedBytes = Convert.FromBase64String(cipherText);
                byte[] plainBytes = ProtectedData.Unprotect(encryptedBytes, salt, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // Any failure, such as bad Base64, different entropy or data protected under
                // another Windows user, yields null instead of an exception.
                return null;
            }
        }
    }
}

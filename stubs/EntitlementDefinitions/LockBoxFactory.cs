// Stand-in for the maker's entitlement library, which can't be had here. It holds only the one
// member that TelemetryControl.EncryptString calls, and encrypts for real: AES under a key that
// this stand-in creates once per process, returned as Base64 of the IV followed by the cipher
// text. It offers no decryption.
using System;
using System.Security.Cryptography;
using System.Text;

namespace talnenia.EntitlementDefinitions
{
    public static class LockBoxFactory
    {
        private static readonly byte[] Key = CreateKey();

        private static byte[] CreateKey()
        {
            using (Aes aes = Aes.Create())
            {
                return aes.Key;
            }
        }

        public static string EncryptStringToString(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }
    }
}

using System.Security.Cryptography;
using System.Text;

namespace ValnoTix.Storage.Security
{
    /// <summary>
    /// Provides methods for decrypting data using TripleDES with a predefined key.
    /// </summary>
    /// <remarks>This class contains internal utilities for decrypting data that was encrypted using the
    /// corresponding encryption method. The encryption key is hardcoded and must not be altered, as doing so will
    /// result in decryption failures. This class is intended for internal use and is not exposed as part of the public
    /// API.</remarks>
    internal static class TokenCipher
    {
        private const string Passphrase = "<encryption-passphrase>";

        public static string DecryptBase64Payload(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return null;
            }

            byte[] key;
            byte[] cipherBytes;
            try
            {
                cipherBytes = System.Convert.FromBase64String(encryptedText);
            }
            catch (System.FormatException)
            {
                return null;
            }

            using (MD5 md5 = MD5.Create())
            {
                key = md5.ComputeHash(Encoding.UTF8.GetBytes(Passphrase));
            }

            using (TripleDES tripleDes = TripleDES.Create())
            {
                tripleDes.Key = key;
                tripleDes.Mode = CipherMode.ECB;
                tripleDes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = tripleDes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}

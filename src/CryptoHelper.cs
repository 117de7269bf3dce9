/*
 * Encrypts the credentials kept in the settings. EncryptAes gives Base64 of a random IV followed
 * by the AES-encrypted UTF-8 text; DecryptAes and GetSecureString give the text back. Text that
 * can't be decrypted is logged as an error naming the setting and gives an empty result.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using obveza.Logs;

namespace obveza.Crypto
{
    public static class CryptoHelper
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("obveza.Crypto.CryptoHelper"));

        public static string EncryptAes(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, aes.IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                byte[] result = new byte[aes.IV.Length + encrypted.Length];

                aes.IV.CopyTo(result, 0);
                encrypted.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// name is the setting's display name, which goes into the error text.
        /// </summary>
        public static string DecryptAes(string encrypted, string name)
        {
            if (string.IsNullOrEmpty(encrypted))
            {
                return string.Empty;
            }

            try
            {
                byte[] data = Convert.FromBase64String(encrypted);

                using (Aes aes = Aes.Create())
                {
                    byte[] iv = new byte[aes.BlockSize / 8];

                    Array.Copy(data, iv, iv.Length);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, iv))
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                    }
                }
            }
            catch (Exception exc)
            {
                ObvezaLog.PrintArgs(LogMsgTypes.Error, "CryptoHelper", "Не удалось расшифровать значение настройки \"{0}\": {1}", name, exc.Message);

                return string.Empty;
            }
        }

        public static SecureString GetSecureString(string encrypted, string name)
        {
            SecureString result = new SecureString();

            foreach (char c in DecryptAes(encrypted, name))
            {
                result.AppendChar(c);
            }
            result.MakeReadOnly();

            return result;
        }
    }
}

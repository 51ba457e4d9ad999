using System;
using System.Security.Cryptography;
using System.Text;

namespace TrackIt.Utility.Encryption
{
    /// <summary>
    /// Encrypts values that the components keep in their configuration, such as directory
    /// passwords: AES with the component key and a fixed IV, so that the same text always gives
    /// the same stored value and stored values can be compared. Null stays null.
    /// </summary>
    public static class ComponentEncryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TrackIt.Core.ComponentEncryption.Key"));
        private static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("TrackIt.Core.ComponentEncryption.IV"));

        public static string EncryptData(string data)
        {
            if (data == null)
            {
                return null;
            }

            using (Aes aes = CreateCipher())
            {
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(data), IV));
            }
        }

        public static string DecryptData(string encryptedData)
        {
            if (encryptedData == null)
            {
                return null;
            }

            using (Aes aes = CreateCipher())
            {
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encryptedData), IV));
            }
        }

        private static Aes CreateCipher()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            return aes;
        }
    }
}

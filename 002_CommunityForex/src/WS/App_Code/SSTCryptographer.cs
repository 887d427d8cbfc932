using System;
using System.Security.Cryptography;
using System.Text;

namespace SSTCryptography
{
    // Encrypts the passwords kept in [User] and PasswordHistory.
    // The same text and key always give the same cipher text, so a password can be looked up by its Hash.
    public class SSTCryptographer
    {
        public static string Encrypt(string text, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (TripleDESCryptoServiceProvider des = CreateProvider(key))
            {
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (TripleDESCryptoServiceProvider des = CreateProvider(key))
            {
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static TripleDESCryptoServiceProvider CreateProvider(string key)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            return des;
        }
    }
}

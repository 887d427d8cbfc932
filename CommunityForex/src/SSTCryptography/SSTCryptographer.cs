using System;
using System.Security.Cryptography;
using System.Text;

namespace SSTCryptography
{
    // Hashes the passwords kept in [User] and PasswordHistory one way (PBKDF2), salted with the user's name.
    // The same password of the same user always gives the same Hash, so a password can be looked up by its Hash;
    // the same password of two users gives two.
    public class SSTCryptographer
    {
        public static string Hash(string text, string userName)
        {
            // Trimming and lower-casing the name gives " Alice" and "alice" the same salt, so they
            // get the same Hash. A null userName throws.
            byte[] salt = Encoding.UTF8.GetBytes("CommunityForex:" + userName.Trim().ToLowerInvariant());
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(text, salt, 10000, HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }
    }
}

/*
 * Builds a password of the requested length from cryptographically random bytes, each byte mapped
 * by remainder onto a fixed 63-character alphabet.
 */
using System;
using System.Security.Cryptography;

// Makes the new password mailed by the password recovery page.
public class RandomPasswordGenerator
{
    private const string PasswordChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!@$?_-";

    public String CreateRandomPassword(int length)
    {
        byte[] randomBytes = new byte[length];
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(randomBytes);
        }
        char[] password = new char[length];
        for (int i = 0; i < length; i++)
            password[i] = PasswordChars[randomBytes[i] % PasswordChars.Length];
        return new String(password);
    }
}

/*
 * Builds random passwords from a cryptographic random source: it starts with all alphanumerics,
 * then overwrites distinct shuffled positions with punctuation.
 */
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class PasswordGenerator
    {
        const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        const string Punctuation = "!@#$%^&*()_-+=[{]};:<>|./?";

        /// <summary>
        /// A random ASCII password of the given length with exactly the given number of
        /// non-alphanumeric characters, at random places.
        /// </summary>
        public static string GeneratePassword(int length, int numberOfNonAlphanumericCharacters)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
            // A negative count passes this check, and Take then yields nothing, so the password
            // stays all alphanumeric.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(numberOfNonAlphanumericCharacters, length);

            char[] password = RandomNumberGenerator.GetItems<char>(Alphanumerics, length);
            int[] places = Enumerable.Range(0, length).ToArray();
            // Shuffling every position and taking a prefix picks distinct places, so exactly that
            // many characters change: with length 8 and count 2, two of the eight become
            // punctuation.
            RandomNumberGenerator.Shuffle<int>(places);
            foreach (int place in places.Take(numberOfNonAlphanumericCharacters))
                password[place] = Punctuation[RandomNumberGenerator.GetInt32(Punctuation.Length)];
            return new string(password);
        }
    }
}

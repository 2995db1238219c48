/*
 * Holds shared primitives for the AES helpers: PBKDF2-SHA256 key derivation, random salt and IV
 * buffers, a loop that fills a buffer from a CryptoStream, and SHA-256 hashing.
 */
using System;
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Security
{
    internal static class CryptoUtils
    {
        /// <summary>
        /// The defaults give 100,000 iterations and a 32-byte AES-256 key, and AesCryptoHelper
        /// relies on them, so changing them stops existing data from decrypting. An empty password
        /// or salt also throws ArgumentNullException.
        /// </summary>
        public static byte[] GetPbkdf2Bytes(byte[] password, byte[] salt, int iterations = 100_000, int outputBytes = 32)
        {
            if (password == null || password.Length == 0)
#pragma warning disable CA2208 // Instantiate argument exceptions correctly
                throw new ArgumentNullException(nameof(password));
#pragma warning restore CA2208 // Instantiate argument exceptions correctly

            if (salt == null || salt.Length == 0)
                throw new ArgumentNullException(nameof(salt));

            return Rfc2898DeriveBytes.Pbkdf2(
                password: password,
                salt: salt,
                iterations: iterations,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: outputBytes);
        }

        public static byte[] CreateRandomBuf(int size)
        {
            var rnd = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }

            return rnd;
        }

        public static byte[] CreateRandomSalt(int size)
        {
            var salt = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                // Every salt byte is in the range 1 to 255, unlike CreateRandomBuf, which can
                // return zeros.
                rng.GetNonZeroBytes(salt);
            }

            return salt;
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops until count bytes arrive. If the
        /// stream ends first, it returns the final Read result rather than the number of bytes
        /// already read.
        /// </summary>
        public static int ReadAllBytes(this CryptoStream cryptoStream, byte[] buffer, int offset, int count)
        {
            var numBytesRead = 0;
            while (numBytesRead < count)
            {
                var num = count - numBytesRead;
                var n = cryptoStream.Read(buffer, offset + numBytesRead, num);
                if (n <= 0)
                    return n;
                numBytesRead += n;
            }
            return numBytesRead;
        }

        public static byte[] GetSHA256Hash(byte[] buffer)
        {
            using (var sha256 = SHA256.Create())
                return sha256.ComputeHash(buffer);
        }
    }
}

using System;
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Security
{
    /// <summary>
    /// Provides HOTP generation and verification utilities (HMAC-Based One-Time Password).
    /// </summary>
    internal sealed class Hotp : IDisposable
    {
        /// <summary>
        /// Created once per instance and reused for every code; Dispose releases it.
        /// </summary>
        private readonly HMAC _hmac;
        private readonly int _codeLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="Hotp"/> class.
        /// </summary>
        /// <param name="secret">The secret key.</param>
        /// <param name="codeLength">The desired HOTP code length (6..8).</param>
        /// <exception cref="ArgumentOutOfRangeException">When <paramref name="codeLength"/> is out of supported range.</exception>
        /// <exception cref="ArgumentException">When <paramref name="secret"/> length is less than recommended.</exception>
        public Hotp(byte[] secret, int codeLength = 6)
        {
            // Limited to 6..8 digits. The 31-bit truncated value always has at least 9 digits, and
            // 10^8 fits in an int.
            if (codeLength < 6 || codeLength > 8)
                throw new ArgumentOutOfRangeException(nameof(codeLength));

            // Secrets shorter than 16 bytes are rejected, including ones made by GenerateSecret
            // with a small length.
            if (secret.Length < 16)
                throw new ArgumentException(nameof(secret));

            _hmac = new HMACSHA1(secret);
            _codeLength = codeLength;
        }

        /// <summary>
        /// Generates an HOTP code for the specified counter.
        /// </summary>
        /// <param name="counter">The HOTP counter value.</param>
        /// <returns>The generated HOTP code with leading zeros as configured by <paramref name="codeLength"/>.</returns>
        public string GenerateCode(long counter)
        {
            // HOTP hashes the counter as 8 big-endian bytes. BitConverter uses machine order, so
            // on little-endian hosts the bytes are reversed; without this the codes would not
            // match other HOTP generators.
            var counterBytes = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counterBytes);
            }

            var hash = _hmac.ComputeHash(counterBytes);

            // The low nibble of the last HMAC-SHA1 byte (20 bytes, index 19) picks an offset from
            // 0 to 15, so offset + 3 is at most 18 and stays inside the hash.
            var offset = hash[19] & 0x0f;
            // Masking the top bit with 0x7f keeps the 31-bit value non-negative before the modulo,
            // which is 1,000,000 for 6 digits.
            var truncatedCode = ((hash[offset] & 0x7f) << 24
                | (hash[offset + 1] & 0xff) << 16
                | (hash[offset + 2] & 0xff) << 8
                | hash[offset + 3] & 0xff)
                % (int)Math.Pow(10, _codeLength);

            // Pads with leading zeros, so 4521 at length 6 becomes "004521".
            return truncatedCode.ToString(new string('0', _codeLength));
        }

        /// <summary>
        /// Verifies the specified HOTP code against the provided counter.
        /// </summary>
        /// <param name="code">The candidate HOTP code.</param>
        /// <param name="counter">The HOTP counter the code was generated with.</param>
        /// <returns><c>true</c> if the code is valid for the counter; otherwise, <c>false</c>.</returns>
        public bool VerifyCode(string code, long counter)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length != _codeLength)
                return false;

            // Only the exact counter given is checked; no neighbouring counters are tried.
            return GenerateCode(counter) == code;
        }

        /// <summary>
        /// Generates a cryptographically strong random HOTP secret.
        /// </summary>
        /// <param name="length">The desired secret length in bytes (recommended >= 16).</param>
        /// <returns>A random byte array.</returns>
        public static byte[] GenerateSecret(int length = 20)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var data = new byte[length];
                rng.GetBytes(data);
                return data;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _hmac.Dispose();
        }
    }
}

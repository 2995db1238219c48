using System;

namespace SolriRio.Common.PasswordManager.Storage
{
    /// <summary>
    /// Encode handler for OTP records (<c>OTP</c> vault application).
    ///
    /// Stored bytes (3-byte AppId: <c>OTP</c>):
    /// <para>
    ///   [0..2]  'O','T','P'    3 byte AppId
    ///   [3]     flags          b0 totp, b1 enc, b2 pin, b7 valid
    ///   [4]     secret_length  N  (max 255)
    ///   [5..]   secret         N bytes (Base32 ASCII or cleartext octet string)
    /// </para>
    /// </summary>
    public static class OtpStorageRecordCodec
    {
        private static ReadOnlySpan<byte> OtpMagic => "OTP"u8;

        /// <summary>
        /// Build firmware OTP record bytes.
        ///
        /// <para>
        /// If the caller already provides a canonical firmware OTP record, that exact byte
        /// sequence is returned unchanged. If <paramref name="secretOrExistingRecord"/> is not
        /// an existing record, it is treated as a raw secret and wrapped with the Windows
        /// Password Manager OTP header flags.
        /// </para>
        /// </summary>
        public static byte[] Encode(ReadOnlySpan<byte> secretOrExistingRecord, OtpFlags flags)
        {
            // An input that is already a whole record (magic, valid bit b7 set, exact length)
            // comes back as a copy, so encoding a stored record again never adds a second header.
            if (TryGetValidatedExistingRecord(secretOrExistingRecord, out byte[] existingRecord))
                return existingRecord;

            if (secretOrExistingRecord.Length == 0)
                throw new ArgumentException("OTP secret must not be empty.", nameof(secretOrExistingRecord));
            // The length must fit the single byte at offset 4.
            if (secretOrExistingRecord.Length > 255)
                throw new ArgumentException("OTP secret exceeds maximum length (255 bytes).", nameof(secretOrExistingRecord));

            // The header is 5 bytes, so a 20-byte secret gives a 25-byte record.
            var buffer = new byte[5 + secretOrExistingRecord.Length];
            OtpMagic.CopyTo(buffer);
            buffer[3] = flags.ToByte();
            buffer[4] = (byte)secretOrExistingRecord.Length;
            secretOrExistingRecord.CopyTo(buffer.AsSpan(5));
            return buffer;
        }

        private static bool TryGetValidatedExistingRecord(ReadOnlySpan<byte> data, out byte[] copy)
        {
            copy = Array.Empty<byte>();

            // The shortest record is the 5-byte header plus one secret byte.
            if (data.Length < 6)
                return false;

            if (!data.StartsWith(OtpMagic))
                return false;

            // Bit 7 is the valid flag. Without it, the input is treated as a raw secret.
            if ((data[3] & 0x80) == 0)
                return false;

            byte secretLength = data[4];
            // The length must match exactly, so trailing bytes mean the input is a raw secret.
            if (data.Length != 5 + secretLength)
                return false;

            copy = data.ToArray();
            return true;
        }
    }
}

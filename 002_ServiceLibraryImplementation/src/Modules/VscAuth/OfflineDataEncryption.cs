/*
 * Protects OfflineAuthData in two layers. For each counter i, Encrypt serializes the data to JSON
 * and encrypts it with a fresh 256-bit AES key. It then seals that key in the TPM under the parent
 * key, using the HOTP code for i as the authorization value. Decrypt reverses this: it unseals the
 * key with the supplied code, decrypts the blob and deserializes the JSON. Plaintext and key
 * buffers are zeroed in finally blocks, so they are cleared even when a step throws.
 */
using ServiceLibrary.Implementation.Security.Tpm;
using ServiceLibrary.Implementation.Security;
using ServiceLibrary.Implementation.Utils;
using System;
using System.Security.Cryptography;
using Tpm2Lib;
using System.IO;
using System.Text;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class OfflineDataEncryption
    {
        /// <summary>
        /// Only the 32-byte key is returned; the IV isn't used by the callers here.
        /// </summary>
        static byte[] GenerateAesKey()
        {
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateIV();
                aes.GenerateKey();
                return aes.Key;
            }
        }

        public static ProtectedOfflineAuthDataCollection Encrypt(OfflineAuthData authData, byte[] hotpSecret, int codeLength, int count,
            Tpm2Session tpm, TpmHandle keyHandle)
        {
            ArgumentNullException.ThrowIfNull(authData, nameof(authData));
            // At least one entry is required.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count, nameof(count));

            // The session must already be connected; OfflineAuthDataManager calls Connect before
            // calling in.
            if (!tpm.IsConnected)
            {
                throw new ArgumentException(null, nameof(tpm));
            }

            var rng = RandomNumberGenerator.Create();
            var hotp = new Hotp(hotpSecret, codeLength);
            var protectedData = new ProtectedOfflineAuthDataCollection();

            // Each counter gets its own AES key and its own TPM seal operation, so the work grows
            // linearly with count.
            for (int i = 0; i < count; i++)
            {
                // 1 - AES key sealed in TPM - in Protected Block 1
                // 2 - Data - in Protected Block 2

                var protectedEntry = new ProtectedOfflineAuthDataEntry() { Counter = i };
                byte[] authDataBytes = null;
                byte[] keyBytes = null;

                try
                {
                    // Encrypt the Auth Data
                    using (var ms = new MemoryStream())
                    {
                        JsonHelpers.SerializeIntoStream(ms, authData);
                        ms.Position = 0;
                        authDataBytes = new byte[ms.Length];
                        authDataBytes = ms.ToArray();
                    }                    

                    keyBytes = GenerateAesKey();
                    protectedEntry.ProtectedBlob2 = CryptoHelper.Encrypt(authDataBytes, keyBytes, CryptoKeyType.AesKey);
                    // The plaintext is zeroed as soon as it has been encrypted. The finally block
                    // below covers the paths where an exception occurs first.
                    MemSec.ZeroOut(ref authDataBytes);

                    // Encrypt keyBytes with secret and pin
                    string pin = hotp.GenerateCode(i);
                    // The sealed key can be unsealed only with these UTF-8 code bytes. Decrypt
                    // gets them from the OTP part of the user's offline code.
                    protectedEntry.ProtectedBlob1 = tpm.SealData(keyHandle, keyBytes, Encoding.UTF8.GetBytes(pin));
                }
                finally
                {
                    MemSec.ZeroOut(ref authDataBytes);
                    MemSec.ZeroOut(ref keyBytes);
                }

                protectedData.Items.Add(protectedEntry);
            }
            rng.Dispose();
            hotp.Dispose();
            return protectedData;
        }

        public static OfflineAuthData Decrypt(ProtectedOfflineAuthDataEntry entry, string code,
            Tpm2Session tpm, TpmHandle parentKey)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            if (!tpm.IsConnected)
            {
                throw new ArgumentException(null, nameof(tpm));
            }

            byte[] keyBytes = null;
            byte[] decryptedData = null;
            OfflineAuthData authData = null;

            try
            {
                // Decrypt AES Key
                if (entry.ProtectedBlob1 != null)
                {
                    // If ProtectedBlob1 is null, keyBytes stays null. Then the data blob is
                    // skipped and the method returns null.
                    keyBytes = tpm.UnsealData(parentKey, entry.ProtectedBlob1, Encoding.UTF8.GetBytes(code));
                }

                // Decrypt Auth Data
                if (entry.ProtectedBlob2 != null && keyBytes != null)
                {
                    decryptedData = CryptoHelper.Decrypt(entry.ProtectedBlob2, keyBytes, CryptoKeyType.AesKey);
                }

                // The key is cleared before deserializing, which limits how long it stays in
                // memory.
                MemSec.ZeroOut(ref keyBytes);

                if (decryptedData != null)
                {
                    using var ms = new MemoryStream(decryptedData);
                    authData = JsonHelpers.DeserializeFromStream<OfflineAuthData>(ms);
                }
            }
            finally
            {
                MemSec.ZeroOut(ref decryptedData);
                MemSec.ZeroOut(ref keyBytes);
            }

            // Null when either blob is missing; otherwise the deserialized data.
            return authData;
        }
    }
}

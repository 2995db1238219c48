/*
 * Encrypts and decrypts either an XML-serialized object or a raw byte array with AES in CBC mode,
 * all in one stream layout: a plain 2-byte version, a 64-byte salt and a 16-byte IV, then
 * ciphertext. The plaintext inside that ciphertext opens with a 128-byte header holding the
 * version at offset 0 and the magic at offset 2, followed by the payload. The key is either
 * derived from a password with PBKDF2 over the stored salt or used as given. Decryption reads the
 * same fields in the same order, rebuilds the key, decrypts the header and checks the magic before
 * the inner version, then returns the rest of the plaintext. A wrong key or damaged data surfaces
 * as FileCorruptOrPasswordIncorrectException, and an unknown version as NotSupportedException.
 */
using ServiceLibrary.Implementation.Security.Exceptions;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ServiceLibrary.Implementation.Security
{
    internal class AesCryptoHelper
    {
        // vv.mm
        private static readonly byte[] VERSION = new byte[] { 3, 0 };
        /// <summary>
        /// Known bytes placed inside the encrypted header; a match after decryption shows the key
        /// decrypted the header correctly, so a mismatch is reported as a corrupt file or wrong
        /// password.
        /// </summary>
        private static readonly byte[] MAGIC = new byte[] { 0, 4, 0x56, 0x28 };
        /// <summary>
        /// The salt is written even when a raw AES key is supplied, so the plain prefix is always 2
        /// + 64 + 16 = 82 bytes and the ciphertext always starts at offset 82.
        /// </summary>
        private const int SALT_LENGTH = 64;
        private const int IV_LENGTH = 16;
        /// <summary>
        /// The header is 128 bytes, eight AES blocks. Only its first six bytes carry data and the
        /// rest stay zero, but all 128 are read back before the payload.
        /// </summary>
        private const int HEADER_LENGTH = 128;

        /// <summary>
        /// T must be serializable by XmlSerializer. collectionMembersType lists extra types the
        /// serializer must know, and Decrypt&lt;T&gt; must be given the same ones to read the
        /// payload back.
        /// </summary>
        internal static void Encrypt<T>(Stream stream, T data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            using (var aes = Aes.Create())
            {
                byte[] salt = CryptoUtils.CreateRandomSalt(SALT_LENGTH);

                aes.Mode = CipherMode.CBC;
                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        // A fresh salt per call means the same password gives a different 32-byte
                        // key each time, so the salt written below is needed to decrypt.
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, salt);
                        break;
                    case CryptoKeyType.AesKey:
                        // A raw key is used as is; the Aes Key setter rejects lengths other than
                        // 16, 24 or 32 bytes.
                        aes.Key = key;
                        break;
                }
                // A new random IV per call keeps two encryptions of the same data from producing
                // the same ciphertext.
                aes.IV = CryptoUtils.CreateRandomBuf(IV_LENGTH);

                XmlSerializer serializer = new XmlSerializer(typeof(T), collectionMembersType);

                // Write version, salt and IV to the stream
                stream.Write(VERSION, 0, VERSION.Length);
                stream.Write(salt, 0, salt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);

                // Disposing the CryptoStream writes the final padded block and also closes the
                // passed-in stream, so callers cannot write to that stream afterwards.
                using (var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    //body
                    var header = new byte[HEADER_LENGTH];

                    //  0x00-0x01 - version
                    VERSION.CopyTo(header, 0);

                    //  0x02-0x05 - encrypted payload magic
                    MAGIC.CopyTo(header, VERSION.Length);

                    cryptoStream.Write(header, 0, header.Length);

                    // The serializer writes straight into the cipher stream, so the XML text is
                    // never held whole in memory.
                    serializer.Serialize(cryptoStream, data);

                }
            }
        }

        internal static void Encrypt(Stream stream, byte[] data, byte[] key, CryptoKeyType keyType)
        {
            using (var aes = Aes.Create())
            {
                byte[] salt = CryptoUtils.CreateRandomSalt(SALT_LENGTH);

                aes.Mode = CipherMode.CBC;
                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, salt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }
                aes.IV = CryptoUtils.CreateRandomBuf(IV_LENGTH);

                // Write version, salt and IV unencrypted to the stream
                stream.Write(VERSION, 0, VERSION.Length);
                stream.Write(salt, 0, salt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);

                using (var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    //body
                    var header = new byte[HEADER_LENGTH];

                    //  0x00-0x01 - version
                    VERSION.CopyTo(header, 0);

                    //  0x02-0x05 - encrypted payload magic
                    MAGIC.CopyTo(header, VERSION.Length);

                    // Header and payload go into one buffer and one write. For 10 bytes of data
                    // the plaintext is 138 bytes, PKCS7 padding makes it 144 bytes of ciphertext,
                    // and the output totals 82 + 144 = 226 bytes.
                    var encryptedData = new byte[header.Length + data.Length];

                    header.CopyTo(encryptedData, 0);
                    data.CopyTo(encryptedData, header.Length);

                    cryptoStream.Write(encryptedData, 0, encryptedData.Length);
                }
            }
        }

        /// <summary>
        /// Reverses the generic Encrypt. The stream must be positioned at the version bytes, and T
        /// and collectionMembersType must match those used to encrypt.
        /// </summary>
        internal static T Decrypt<T>(Stream stream, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // This instance is returned unchanged if deserialization yields null, so T needs a
            // public parameterless constructor even when the payload is present.
            T decryptedData = Activator.CreateInstance<T>();

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;

                XmlSerializer serializer = new XmlSerializer(typeof(T), collectionMembersType);

                // Read data from the stream
                byte[] version = new byte[VERSION.Length];
                stream.ReadExactly(version);

                // The outer version is checked before any key derivation, so an unknown format
                // fails without the PBKDF2 cost. This NotSupportedException is thrown outside the
                // try and passes through unchanged.
                if (!version.SequenceEqual(VERSION))
                    throw new NotSupportedException();

                // Read salt
                byte[] salt = new byte[SALT_LENGTH];
                stream.ReadExactly(salt);

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        // Deriving with the salt read from the stream reproduces the key used at
                        // encryption.
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, salt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                byte[] iv = new byte[IV_LENGTH];
                stream.ReadExactly(iv);
                aes.IV = iv;

                try
                {
                    using (var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        //body
                        var data = new byte[HEADER_LENGTH];
                        // Decrypts the whole 128-byte header; the payload starts right after it in
                        // the plaintext.
                        cryptoStream.ReadAllBytes(data, 0, data.Length);

                        //  0x02-0x05 - encrypted payload magic
                        var magic = new byte[MAGIC.Length];
                        Array.Copy(data, VERSION.Length, magic, 0, MAGIC.Length);
                        // The magic is compared before the inner version, so garbage from a wrong
                        // key is reported as a corrupt file or wrong password rather than as an
                        // unsupported version.
                        if (!magic.SequenceEqual(MAGIC))
                            throw new FileCorruptOrPasswordIncorrectException();

                        //  0x00-0x01 - version
                        var expectedVersion = new byte[VERSION.Length];
                        Array.Copy(data, expectedVersion, expectedVersion.Length);
                        if (!expectedVersion.SequenceEqual(VERSION))
                            throw new NotSupportedException();

                        // Reads the rest of the plaintext as XML. The final-block padding is
                        // checked when the stream reaches its end, which can raise a
                        // CryptographicException.
                        object obj = serializer.Deserialize(cryptoStream);

                        if (obj != null)
                            decryptedData = (T)obj;
                    }

                }
                catch (CryptographicException)
                {
                    // A CryptographicException, typically a padding failure from a wrong key or
                    // altered ciphertext, is translated here, so callers see one exception type
                    // for both cases.
                    throw new FileCorruptOrPasswordIncorrectException();
                }
            }

            return decryptedData;
        }

        /// <summary>
        /// Follows the same steps as Decrypt&lt;T&gt;, but returns the payload bytes instead of
        /// deserializing them.
        /// </summary>
        internal static byte[] Decrypt(Stream stream, byte[] key, CryptoKeyType keyType)
        {
            byte[] decryptedData;

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;

                // Read data from the stream
                byte[] version = new byte[VERSION.Length];
                stream.ReadExactly(version);

                if (!version.SequenceEqual(VERSION))
                    throw new NotSupportedException();

                // Read salt
                byte[] salt = new byte[SALT_LENGTH];
                stream.ReadExactly(salt);

                switch (keyType)
                {
                    case CryptoKeyType.Password:
                        aes.Key = CryptoUtils.GetPbkdf2Bytes(key, salt);
                        break;
                    case CryptoKeyType.AesKey:
                        aes.Key = key;
                        break;
                }

                byte[] iv = new byte[IV_LENGTH];
                stream.ReadExactly(iv);
                aes.IV = iv;

                try
                {
                    using (var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        //body
                        var data = new byte[HEADER_LENGTH];
                        cryptoStream.ReadAllBytes(data, 0, data.Length);

                        //  0x02-0x05 - encrypted payload magic
                        var magic = new byte[MAGIC.Length];
                        Array.Copy(data, VERSION.Length, magic, 0, MAGIC.Length);
                        if (!magic.SequenceEqual(MAGIC))
                            throw new FileCorruptOrPasswordIncorrectException();

                        //  0x00-0x01 - version
                        var expectedVersion = new byte[VERSION.Length];
                        Array.Copy(data, expectedVersion, expectedVersion.Length);
                        if (!expectedVersion.SequenceEqual(VERSION))
                            throw new NotSupportedException();

                        using (var ms = new MemoryStream())
                        {
                            // Copies everything after the header. With the padding removed, the
                            // result is the byte array that was given to Encrypt.
                            cryptoStream.CopyTo(ms);
                            decryptedData = ms.ToArray();
                        }
                    }
                }
                catch (CryptographicException)
                {
                    throw new FileCorruptOrPasswordIncorrectException();
                }
            }

            return decryptedData;
        }
    }
}

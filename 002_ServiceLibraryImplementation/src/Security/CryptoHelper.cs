/*
 * Gives callers one entry point for protected data. It offers obsolete helpers that AES-encrypt a
 * string into base64 text prefixed with its IV, overloads that run AesCryptoHelper over a
 * MemoryStream or a FileStream, and RSA encryption with a certificate's keys. The overloads taking
 * only a password pass CryptoKeyType.Password on to the overload with a key type, so both
 * directions write and read the same format. The RSA pair shares one OAEP-SHA256 padding setting,
 * so data encrypted with a certificate's public key is decrypted with the same certificate's
 * private key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ServiceLibrary.Implementation.Security
{
    // Work with protected data

    internal class CryptoHelper
    {
        /// <summary>
        /// AES block size in bytes; DecryptString expects the decoded text to start with exactly
        /// this many IV bytes.
        /// </summary>
        private const int IVLength = 16;
        /// <summary>
        /// OAEP with SHA-256 limits the plaintext to the key size in bytes minus 66. A 2048-bit key
        /// takes at most 256 - 2 * 32 - 2 = 190 bytes per call.
        /// </summary>
        private static readonly RSAEncryptionPadding rsaEncryptionPadding = RSAEncryptionPadding.OaepSHA256;

        /// <summary>
        /// Returns base64 of the IV followed by the ciphertext, and the key must be 16, 24 or 32
        /// bytes. For example, a 5-byte UTF-8 string pads to one 16-byte block, giving 32 bytes and
        /// 44 base64 characters.
        /// </summary>
        [Obsolete("Use AesCryptoHelper or CryptoUtils instead")]
        #pragma warning disable SYSLIB0041
        public static string EcryptString(byte[] key, string value)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Mode = CipherMode.CBC;
                // A fresh IV is made per call and stored in front of the ciphertext, because
                // DecryptString needs it.
                aesAlg.GenerateIV();

                byte[] iv = aesAlg.IV;

                byte[] data = Encoding.UTF8.GetBytes(value);

                // Encrypt the data
                ICryptoTransform encryptor = aesAlg.CreateEncryptor();
                // TransformFinalBlock encrypts and pads the whole input in one call, so no
                // CryptoStream is needed.
                byte[] encryptedBytes = encryptor.TransformFinalBlock(data, 0, data.Length);

                //Combine IV and encryptedBytes 
                byte[] ivAndEncryptedBytes = new byte[iv.Length + encryptedBytes.Length];
                Array.Copy(iv, 0, ivAndEncryptedBytes, 0, iv.Length);
                Array.Copy(encryptedBytes, 0, ivAndEncryptedBytes, iv.Length, encryptedBytes.Length);

                string encryptedStr = Convert.ToBase64String(ivAndEncryptedBytes);

                return encryptedStr;
            }
        }

        /// <summary>
        /// Reverses EcryptString with the same key: the first 16 decoded bytes are the IV and the
        /// rest is ciphertext.
        /// </summary>
        [Obsolete("Use AesCryptoHelper or CryptoUtils instead")]
        public static string DecryptString(byte[] key, string valueBase64)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Mode = CipherMode.CBC;

                // Get data
                byte[] dataWithIV = Convert.FromBase64String(valueBase64);

                // Get iv
                byte[] iv = new byte[IVLength];
                // Input that decodes to fewer than 16 bytes makes this copy throw before any
                // decryption.
                Array.Copy(dataWithIV, 0, iv, 0, IVLength);
                aesAlg.IV = iv;

                //Get encryptedBytes
                ICryptoTransform decryptor = aesAlg.CreateDecryptor();
                // A wrong key usually fails the PKCS7 padding check here with a
                // CryptographicException, which this method does not translate.
                byte[] decrypted = decryptor.TransformFinalBlock(dataWithIV, iv.Length, dataWithIV.Length - iv.Length);

                return Encoding.UTF8.GetString(decrypted);
            }
        }
        #pragma warning restore SYSLIB0041

        /// <summary>
        /// Wraps AesCryptoHelper.Encrypt in memory; the returned array is the whole stream layout,
        /// plain prefix included.
        /// </summary>
        public static byte[] Encrypt<T>(T data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                AesCryptoHelper.Encrypt(ms, data, key, keyType, collectionMembersType);
                // The CryptoStream has already closed the MemoryStream, but ToArray still returns
                // its contents after closing.
                return ms.ToArray();
            }
        }

        public static byte[] Encrypt<T>(T data, byte[] password, Type[] collectionMembersType = null)
            => Encrypt(data, password, CryptoKeyType.Password, collectionMembersType);

        public static byte[] Encrypt(byte[] data, byte[] key, CryptoKeyType keyType)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                AesCryptoHelper.Encrypt(ms, data, key, keyType);
                return ms.ToArray();
            }
        }

        public static byte[] Encrypt(byte[] data, byte[] password)
            => Encrypt(data, password, CryptoKeyType.Password);

        public static void EncryptToFile<T>(T data, string outFileName, byte[] key,
            CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // FileMode.Create overwrites an existing file of the same name.
            using (FileStream stream = new FileStream(outFileName, FileMode.Create, FileAccess.Write))
            {
                AesCryptoHelper.Encrypt(stream, data, key, keyType, collectionMembersType);
            }
        }

        public static void EncryptToFile<T>(T data, string outFileName, byte[] password, Type[] collectionMembersType = null)
            => EncryptToFile(data, outFileName, password, CryptoKeyType.Password, collectionMembersType);

        public static void EncryptToFile(byte[] data, string outFileName, byte[] key, CryptoKeyType keyType)
        {
            using (FileStream stream = new FileStream(outFileName, FileMode.Create, FileAccess.Write))
            {
                AesCryptoHelper.Encrypt(stream, data, key, keyType);
            }
        }

        public static void EncryptToFile(byte[] data, string outFileName, byte[] password)
            => EncryptToFile(data, outFileName, password, CryptoKeyType.Password);

        public static T Decrypt<T>(byte[] data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // The stream starts at offset 0 of the array, which is where AesCryptoHelper expects
            // the version bytes.
            using (MemoryStream ms = new MemoryStream(data))
            {
                return AesCryptoHelper.Decrypt<T>(ms, key, keyType, collectionMembersType);
            }
        }

        public static T Decrypt<T>(byte[] data, byte[] password, Type[] collectionMembersType = null)
            => Decrypt<T>(data, password, CryptoKeyType.Password, collectionMembersType);

        public static byte[] Decrypt(byte[] data, byte[] key, CryptoKeyType keyType)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return AesCryptoHelper.Decrypt(ms, key, keyType);
            }
        }

        public static byte[] Decrypt(byte[] data, byte[] password)
            => Decrypt(data, password, CryptoKeyType.Password);

        public static T DecryptFromFile<T>(string inputFileName, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // FileMode.Open throws if the file does not exist.
            using (FileStream stream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                return AesCryptoHelper.Decrypt<T>(stream, key, keyType, collectionMembersType);
            }
        }

        public static T DecryptFromFile<T>(string inputFileName, byte[] password, Type[] collectionMembersType = null)
            => DecryptFromFile<T>(inputFileName, password, CryptoKeyType.Password, collectionMembersType);

        public static byte[] DecryptFromFile(string inputFileName, byte[] key, CryptoKeyType keyType)
        {
            using (FileStream stream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                return AesCryptoHelper.Decrypt(stream, key, keyType);
            }
        }

        public static byte[] DecryptFromFile(string inputFileName, byte[] ppassword)
            => DecryptFromFile(inputFileName, ppassword, CryptoKeyType.Password);


        #region RSA

        /// <summary>
        ///     Encrypts data with the RSA public key of the certificate.
        /// </summary>
        public static byte[] EncryptUsingCertificate(byte[] data, X509Certificate2 x509Certificate2)
        {
            // A null certificate throws ArgumentNullException before any key access.
            ArgumentNullException.ThrowIfNull(x509Certificate2);

            // GetRSAPublicKey returns null when the certificate's key is not RSA, hence the check
            // below.
            RSA rsa = x509Certificate2.GetRSAPublicKey();

            // With no RSA public key, an exception is thrown.
            if (null == rsa) throw new CryptographicException("Certificate not contains an RSA public key.");

            // Data longer than the OAEP limit for this key makes Encrypt throw a
            // CryptographicException.
            var encryptedData = rsa.Encrypt(data, rsaEncryptionPadding);

            return encryptedData;
        }

        /// <summary>
        ///     Decrypts data with the RSA private key of the certificate.
        /// </summary>
        public static byte[] DecryptUsingCertificate(byte[] data, X509Certificate2 x509Certificate2)
        {
            ArgumentNullException.ThrowIfNull(x509Certificate2);

            // A certificate without a private key gets a plain Exception, while one whose private
            // key is not RSA gets a CryptographicException below.
            if (false == x509Certificate2.HasPrivateKey) throw new Exception("Certificate not contains a private key.");

            RSA rsa = x509Certificate2.GetRSAPrivateKey();

            // With no RSA private key, an exception is thrown.
            if (null == rsa) throw new CryptographicException("Certificate not contains an RSA private key.");

            // Needs the same padding as EncryptUsingCertificate; a different certificate or
            // padding makes Decrypt throw.
            return rsa.Decrypt(data, rsaEncryptionPadding);
        }

        #endregion
    }
}

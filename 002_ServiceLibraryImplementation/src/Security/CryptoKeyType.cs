/*
 * Tells whether the key material is a password or an AES key.
 */
namespace ServiceLibrary.Implementation.Security
{
    internal enum CryptoKeyType
    {
        Password = 0,
        AesKey = 1
    }
}

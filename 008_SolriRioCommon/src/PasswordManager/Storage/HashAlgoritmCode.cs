/*
 * One-byte hash algorithm codes whose explicit numbers must stay fixed.
 */
namespace SolriRio.Common.PasswordManager.Storage;

public enum HashAlgoritmCode : byte
{
    Sha1 = 0,
    Sha256 = 1,
    Sha512 = 2,
}

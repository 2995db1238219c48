using System.Security.Cryptography;

namespace ZALNELIO.Pake;

/// <summary>
/// A session-resumption ticket the device issues after a PAKE: its id and the key it resumes with.
/// </summary>
public sealed class ResumeTicket(byte[] id, byte[] key)
{
    public byte[] Id { get; } = id;
    public byte[] Key { get; } = key;

    /// <summary>Zeroes the key material.</summary>
    public void Clear()
    {
        CryptographicOperations.ZeroMemory(Id);
        CryptographicOperations.ZeroMemory(Key);
    }
}

namespace SolriRio.Common.PasswordManager.Storage;

public sealed class AccountRecord
{
    public ushort RecordId { get; init; }
    public byte[] StorageId { get; init; } = Array.Empty<byte>();
    public string Name { get; init; } = string.Empty;
    public string? Login { get; init; }
    public string? Apps { get; init; }
    public string? Urls { get; init; }
    public LoginType LoginType { get; init; }
    public uint TimestampUnixSeconds { get; init; }
    public string? AllowedWorkstations { get; init; }
    /// <summary>
    /// Any login type other than WebApp marks the account as an unlock account.
    /// </summary>
    public bool IsUnlockAccount => LoginType != LoginType.WebApp;
}

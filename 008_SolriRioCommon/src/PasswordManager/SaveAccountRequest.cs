namespace SolriRio.Common.PasswordManager;

using SolriRio.Common.PasswordManager.Storage;

public sealed class SaveAccountRequest
{
    /// <summary>
    /// Identifier of an existing account to update. Null or empty creates a new
    /// account and generates a random storage id for it.
    /// </summary>
    public byte[]? StorageId { get; init; }

    /// <summary>Free-form display name written to AccountData.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Login, Apps and Urls are merged like the other fields: null keeps the existing value on an
    /// update, except Login, which is always written as given.
    /// </summary>
    public string? Login { get; init; }
    public string? Apps { get; init; }
    public string? Urls { get; init; }
    /// <summary>
    /// Null keeps the existing account's type, or uses WebApp for a new account.
    /// </summary>
    public LoginType? LoginType { get; init; }

    /// <summary>
    /// Stored as-is in the AccountData "Timestamp" field. When null the current UTC time is used.
    /// </summary>
    public uint? TimestampUnixSeconds { get; init; }

    /// <summary>
    /// Workstation names stored verbatim with the account; a null value keeps the existing
    /// account's value on an update.
    /// </summary>
    public string? AllowedWorkstations { get; init; }

    /// <summary>
    /// Raw (decoded) password bytes. Optional: when present it overwrites any previously
    /// stored password; when null or empty the stored password, if any, is left untouched.
    /// </summary>
    public byte[]? Password { get; init; }

    /// <summary>
    /// Raw (decoded) base32 OTP secret bytes. Optional: when present it overwrites any
    /// previously stored secret; when null or empty the stored secret, if any, is left
    /// untouched.
    /// </summary>
    public byte[]? OtpSecret { get; init; }

    /// <summary>Flags stored alongside the OTP secret. Defaults to DefaultOtpFlags when null.</summary>
    public OtpFlags? OtpFlags { get; init; }
}

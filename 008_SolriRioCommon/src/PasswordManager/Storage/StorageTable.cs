namespace SolriRio.Common.PasswordManager.Storage;

// Storage_Table values. Numeric values must not be renumbered.
public enum StorageTable : byte
{
    /// <summary>
    /// Starts at 1, so 0 is not a named table and default(StorageTable) matches no member.
    /// </summary>
    StorageIdLink = 1,
    Password = 2,
    OtpSecret = 3,
    AccountData = 4,
}

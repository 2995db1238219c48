using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.ViewModels.PasswordManager;

/// <summary>
/// An account of the vault's password manager as the list shows it and the edit dialog loads it.
/// </summary>
public sealed class PasswordAccountItemViewModel
{
    public PasswordAccountItemViewModel(AccountRecord record, string avatarGradientKey)
    {
        StorageId = record.StorageId;
        Name = record.Name;
        Username = record.Login ?? string.Empty;
        Apps = record.Apps;
        Urls = record.Urls;
        LoginType = record.LoginType;
        IsUnlockAccount = record.IsUnlockAccount;
        AvatarGradientKey = avatarGradientKey;
    }

    public byte[] StorageId { get; }
    public string Name { get; }
    public string Username { get; }
    public string? Apps { get; }
    public string? Urls { get; }
    public LoginType LoginType { get; }
    public bool IsUnlockAccount { get; }
    public string AvatarGradientKey { get; }
}

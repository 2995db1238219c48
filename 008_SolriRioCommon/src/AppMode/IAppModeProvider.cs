namespace SolriRio.Common.AppMode;

// Distribution tier. Standard disables hardware-vault functionality.
public enum AppMode
{
    /// <summary>
    /// These numbers line up with the app_mode DWORD that AppModeProvider reads.
    /// </summary>
    Standard = 0,
    Full = 1,
}

public interface IAppModeProvider
{
    AppMode Mode { get; }

    // True iff Mode == Full.
    bool IsHwVaultEnabled { get; }
}

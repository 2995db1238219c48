namespace SolriRio.Common.HwVault;

// How a server sync for one hardware vault ended on the host that ran it.
public enum HwVaultServerSyncOutcome
{
    /// <summary>
    /// There is no failure member. AccountsUpdated is zero, so a default value reads as that
    /// outcome.
    /// </summary>
    AccountsUpdated,
    DataUpdated,
    UpToDate,
    VaultWiped,
    WipeNotCompleted,
}

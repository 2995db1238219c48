namespace SolriRio.PubSubMessages;

/// <summary>Local signal that a server sync of the vault started or ended.</summary>
public sealed record HwVaultServerSyncStateChangedMessage(string HwVaultId, bool IsSyncing);

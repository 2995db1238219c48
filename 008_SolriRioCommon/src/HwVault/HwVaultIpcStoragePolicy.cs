namespace SolriRio.Common.HwVault;

// Size constants shared by host validation and client request construction.
public static class HwVaultIpcStoragePolicy
{
    /// <summary>
    /// 16 KiB = 16,384 bytes per record.
    /// </summary>
    public const int MaxInlinePayloadBytes = 16 * 1024;          // Per-record inline payload cap.
    /// <summary>
    /// 262,144 bytes: 16 records at the inline cap fill a page, so the 512-record cap applies only
    /// when values are small.
    /// </summary>
    public const int MaxEnumerateTotalValueBytes = 256 * 1024;   // Total value budget per enumerate response page.
    public const int MaxEnumerateRecords = 512;                  // Hard cap on records in one enumerate response.
}

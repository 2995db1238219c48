/*
 * String key constants that all share one prefix, for owner details and status flags stored as
 * vault user properties.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault;

public static class HwVaultUserProperties
{
    public const string OwnerName = "HDZ_OwnerName";
    public const string OwnerEmail = "HDZ_OwnerEmail";
    public const string VaultStatusRejected = "HDZ_VaultStatusRejected";
    public const string ConnectTimeStatusReported = "HDZ_ConnectTimeStatusReported";
    public const string PinChangeRequired = "HDZ_PinChangeRequired";
}

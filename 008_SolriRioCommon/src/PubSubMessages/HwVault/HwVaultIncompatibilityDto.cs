/*
 * Int-backed version-compatibility state, with None as the zero default.
 */
namespace SolriRio.Common.PubSubMessages.HwVault;

public enum HwVaultIncompatibilityDto : int
{
    None = 0,
    FirmwareOutdated = 1,
    ClientOutdated = 2,
}

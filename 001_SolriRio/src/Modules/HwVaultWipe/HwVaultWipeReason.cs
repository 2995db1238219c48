/*
 * Reasons for an HW Vault wipe. UserInitiated, the first member, is the enum's default value.
 */
namespace SolriRio.Modules.HwVaultWipe;

public enum HwVaultWipeReason
{
    UserInitiated,
    RequiredForBinding,
    RequestedByAdministrator
}

/*
 * Kinds of password account: web and app logins, or PC unlock.
 */
namespace SolriRio.ViewModels.PasswordManager;

public enum PasswordAccountKind
{
    WebAndApp,
    PcUnlock,
}

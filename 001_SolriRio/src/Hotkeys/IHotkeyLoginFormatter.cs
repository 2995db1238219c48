/*
 * Contract that builds a login string from an account record and foreground AppInfo.
 */
using SolriRio.Common.PasswordManager.Storage;
using Valvavan.ARM;

namespace SolriRio.Hotkeys;

public interface IHotkeyLoginFormatter
{
    string Format(AccountRecord account, AppInfo foreground);
}

/*
 * Four hotkey actions: login, password and OTP input, plus adding an account.
 */
namespace SolriRio.Hotkeys;

public enum HotkeyAction
{
    InputLogin,
    InputPassword,
    InputOtp,
    AddAccount,
}

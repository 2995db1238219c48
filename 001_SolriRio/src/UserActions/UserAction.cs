/*
 * Actions a user can request: enter a login, password or OTP, or add an account.
 */
namespace SolriRio.UserActions;

public enum UserAction
{
    InputLogin,
    InputPassword,
    InputOtp,
    AddAccount,
}

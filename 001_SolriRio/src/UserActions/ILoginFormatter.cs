/*
 * Turns an account match into the login text to enter.
 */
namespace SolriRio.UserActions;

public interface ILoginFormatter
{
    string Format(AccountMatch match);
}

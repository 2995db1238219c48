/*
 * Ways a binding can match an app, listed from exact domain down to process name.
 */
namespace SolriRio.UserActions;

public enum BindingMatchPrecision
{
    ExactDomain,
    Subdomain,
    AppDescription,
    ProcessName,
}

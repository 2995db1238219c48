using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.UserActions;

/// <summary>An account that matched the foreground app, with the binding that matched ('@' URL, '#' app).</summary>
public sealed record AccountMatch(AccountRecord Account, string Binding, BindingMatchPrecision Precision);

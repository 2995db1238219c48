namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Outcome of a <c>SERVER_COMMAND</c> authorisation (spec §16.3, decisions 18, 20): the ZALNELIO matches an authenticated
/// user's TOTP against the URL's <c>cmdId</c> and credentials.
/// </summary>
public enum ServerCommandOutcome
{
    /// <summary>
    /// NotAuthenticated differs from Rejected: without an authenticated user there is no TOTP to
    /// match.
    /// </summary>
    Applied,
    Rejected,
    NotAuthenticated
}

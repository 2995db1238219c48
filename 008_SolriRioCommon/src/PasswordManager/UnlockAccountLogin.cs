using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Common.PasswordManager;

public static class UnlockAccountLogin
{
    private const string MicrosoftAccountPrefix = "MicrosoftAccount\\";
    private const string AzureAdPrefix = "AzureAD\\";

    /// <summary>
    /// Prefix of the logon name for an account of this type.
    /// <paramref name="machineName"/> is only used for local accounts.
    /// </summary>
    public static string PrefixFor(LoginType type, string machineName) => type switch
    {
        LoginType.Local => machineName + "\\",
        LoginType.Microsoft => MicrosoftAccountPrefix,
        LoginType.EntraId => AzureAdPrefix,
        _ => string.Empty,
    };

    /// <summary>
    /// Only the login is trimmed; machineName is used exactly as passed.
    /// </summary>
    public static string ToLogonName(LoginType type, string login, string machineName)
        => PrefixFor(type, machineName) + login.Trim();
}

namespace SolriRio;

/// <summary>Fixed texts of the desktop client.</summary>
internal static class Strings
{
    /// <summary>The title of the client's own notifications.</summary>
    public const string ApplicationName = "SolriRio";
}

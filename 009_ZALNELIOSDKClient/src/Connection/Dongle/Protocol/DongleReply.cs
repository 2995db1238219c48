namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>
/// One reply line: an outcome word and a free-form body.
/// </summary>
public readonly record struct DongleReply(string Line)
{
    /// <summary>True for a reply that starts with <c>OK</c>.</summary>
    public bool IsOk => Line.StartsWith("OK", StringComparison.Ordinal);

    /// <summary>The reply minus its outcome word; empty when there is none.</summary>
    public string Body
    {
        get
        {
            int space = Line.IndexOf(' ');

            // Only the first space splits, and the rest is trimmed: "OK  connected=yes " gives
            // "connected=yes", and a bare "OK" gives empty.
            return space < 0 ? string.Empty : Line[(space + 1)..].Trim();
        }
    }
}

using System.Globalization;

namespace SolriRio.Common.PasswordManager;

public static class UrlNormalizer
{
    private const string SchemeSeparator = "://";
    private const string BorrowedScheme = "http://";
    private const string WwwPrefix = "www.";

    /// <summary>
    /// Reduces a URL to the key used to match it against a database entry: host, lowercased,
    /// with a trailing dot and a leading "www." dropped, plus ":port" for a non-default port.
    /// Null when nothing usable can be extracted.
    /// </summary>
    public static string? NormalizeUrl(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        string trimmed = input.Trim();

        // A bare host like "github.com" or "github.com:443" has no scheme. Uri.TryCreate
        // needs an absolute URI, so borrow plain http:// for parsing when no scheme is present
        // - this is only ever used to extract the host below, never to build a request. A
        // scheme already present parses as-is, so it is never double-prefixed.
        string candidate = trimmed.IndexOf(SchemeSeparator, StringComparison.Ordinal) >= 0
            ? trimmed
            : BorrowedScheme + trimmed;

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        string host = uri.Host;
        if (string.IsNullOrEmpty(host))
        {
            return null;
        }

        // Normalizing the case and dropping any stray dots keeps the result deterministic.
        host = host.Trim('.').ToLowerInvariant();
        if (host.Length == 0)
        {
            return null;
        }

        host = StripWwwPrefix(host);

        // IsDefaultPort is true both when no port was given and when the port given happens
        // to be the scheme's default. Either way, omit it then.
        return uri.IsDefaultPort
            ? host
            : host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Drops a leading "www." only when what remains still has a dot, so a single-label
    /// host (or one that is just "www") is never reduced to nothing.
    /// </summary>
    private static string StripWwwPrefix(string host)
    {
        if (!host.StartsWith(WwwPrefix, StringComparison.Ordinal))
        {
            return host;
        }

        string remainder = host.Substring(WwwPrefix.Length);
        return remainder.IndexOf('.') >= 0 ? remainder : host;
    }
}

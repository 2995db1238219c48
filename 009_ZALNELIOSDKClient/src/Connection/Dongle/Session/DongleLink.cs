using System.Globalization;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Session;

/// <summary>Reads the <c>key=value</c> tokens of a dongle line.</summary>
public static class DongleLink
{
    /// <summary>The value of the first <c>key=</c> token, or null when the line has none.</summary>
    public static string? Field(string line, string key)
    {
        foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Length > key.Length && token[key.Length] == '=' && token.StartsWith(key, StringComparison.Ordinal))
                return token[(key.Length + 1)..];
        }
        return null;
    }

    public static int FieldInt(string line, string key, int fallback) =>
        int.TryParse(Field(line, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
}

namespace ZALNELIO.Cli;

/// <summary>
/// Shared serializer options for every <c>--json</c> document this tool emits.
/// </summary>
internal static class JsonOutput
{
    /// <summary>
    /// Indented output is easier to read in a terminal and is still valid JSON for scripts.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };
}

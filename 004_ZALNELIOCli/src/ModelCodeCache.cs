using System.Text.Json;

namespace ZALNELIO.Cli;

/// <summary>
/// The model code each device was last installed under with <c>--model</c>, by serial number, so a
/// later run without it asks the catalog for the same model.
///
/// One JSON object under %LOCALAPPDATA%\Valvavan\zalnelio, beside <see cref="RecentFolders"/>'s file.
/// </summary>
internal sealed class ModelCodeCache
{
    private readonly string _path;
    private readonly Dictionary<string, string> _models;

    /// <param name="path">Where the map lives, or null for the per-user one.</param>
    public ModelCodeCache(string? path = null)
    {
        _path = path ?? Path.Combine(Path.GetDirectoryName(RecentFolders.DefaultPath())!, "model-codes.json");
        _models = Load(_path);
    }

    /// <summary>The remembered model code, or <c>null</c>; a device without a serial has none.</summary>
    public string? TryGet(string? serial) => serial is not null && _models.TryGetValue(serial, out var model) ? model : null;

    /// <summary>Records the model for the serial; a device without a serial is not remembered. Written best-effort.</summary>
    public void Remember(string? serial, string model)
    {
        if (serial is null) return;
        _models[serial] = model;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_models, JsonOutput.Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? new(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [], StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}

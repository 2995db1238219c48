using System.Text.Json;
using Microsoft.Extensions.Options;
using SolriRio.Contracts.Services;
using SolriRio.Models;

namespace SolriRio.Services;

/// <summary>
/// The user's local settings: one JSON object, key to value, in a file under the local app data
/// folder. The file is read once, on the first read.
/// </summary>
public sealed class LocalSettingsService : ILocalSettingsService
{
    private const string DefaultApplicationDataFolder = "SolriRio/ApplicationData";
    private const string DefaultLocalSettingsFile = "LocalSettings.json";

    private readonly string _filePath;
    private Dictionary<string, JsonElement>? _settings;

    public LocalSettingsService(IOptions<LocalSettingsOptions> options)
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _filePath = Path.Combine(localAppData,
            options.Value.ApplicationDataFolder ?? DefaultApplicationDataFolder,
            options.Value.LocalSettingsFile ?? DefaultLocalSettingsFile);
    }

    public async Task<T?> ReadSettingAsync<T>(string key)
    {
        var settings = await LoadAsync();
        return settings.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> and writes the whole file.</summary>
    public async Task SaveSettingAsync<T>(string key, T value)
    {
        var settings = await LoadAsync();
        settings[key] = JsonSerializer.SerializeToElement(value);

        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, settings);
    }

    private async Task<Dictionary<string, JsonElement>> LoadAsync()
    {
        if (_settings is null)
        {
            if (File.Exists(_filePath))
            {
                await using var stream = File.OpenRead(_filePath);
                _settings = await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(stream) ?? [];
            }
            else
            {
                _settings = [];
            }
        }

        return _settings;
    }
}

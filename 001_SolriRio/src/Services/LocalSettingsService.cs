using System.Text.Json;
using Microsoft.Extensions.Options;
using SolriRio.Contracts.Services;
using SolriRio.Core.Contracts.Services;
using SolriRio.Models;

namespace SolriRio.Services;

/// <summary>
/// The user's local settings: one JSON object, key to value, in a file under the local app data
/// folder, read and written through the file service. The file is read once, on the first read.
/// </summary>
public sealed class LocalSettingsService : ILocalSettingsService
{
    private const string DefaultApplicationDataFolder = "SolriRio/ApplicationData";
    private const string DefaultLocalSettingsFile = "LocalSettings.json";

    private readonly IFileService _fileService;
    private readonly string _folderPath;
    private readonly string _fileName;
    private Dictionary<string, JsonElement>? _settings;

    public LocalSettingsService(IFileService fileService, IOptions<LocalSettingsOptions> options)
    {
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            options.Value.ApplicationDataFolder ?? DefaultApplicationDataFolder);
        _fileName = options.Value.LocalSettingsFile ?? DefaultLocalSettingsFile;
    }

    public Task<T?> ReadSettingAsync<T>(string key)
        => Task.FromResult(Load().TryGetValue(key, out var value) ? value.Deserialize<T>() : default);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> and writes the whole file.</summary>
    public Task SaveSettingAsync<T>(string key, T value)
    {
        var settings = Load();
        settings[key] = JsonSerializer.SerializeToElement(value);
        _fileService.Save(_folderPath, _fileName, settings);
        return Task.CompletedTask;
    }

    private Dictionary<string, JsonElement> Load()
        => _settings ??= _fileService.Read<Dictionary<string, JsonElement>?>(_folderPath, _fileName) ?? [];
}

namespace SolriRio.Contracts.Services;

public interface ILocalSettingsService
{
    /// <summary>The stored value of <paramref name="key"/>; default when it was never stored.</summary>
    Task<T?> ReadSettingAsync<T>(string key);

    Task SaveSettingAsync<T>(string key, T value);
}

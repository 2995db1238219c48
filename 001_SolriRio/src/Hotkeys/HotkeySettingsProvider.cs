using Microsoft.Extensions.Logging;
using SolriRio.Contracts.Services;

namespace SolriRio.Hotkeys;

/// <summary>
/// The hotkey settings kept in the local settings; none stored means no bindings. A binding is
/// resolved for registration when it is enabled, names an action and its chord parses.
/// </summary>
public sealed class HotkeySettingsProvider : IHotkeySettingsProvider
{
    /// <summary>
    /// The key the settings are persisted under, so renaming it loses settings already stored.
    /// </summary>
    internal const string SettingsKey = "Hotkeys:Settings";

    private readonly ILocalSettingsService _localSettingsService;
    private readonly ILogger<HotkeySettingsProvider> _logger;

    public HotkeySettingsProvider(ILocalSettingsService localSettingsService, ILogger<HotkeySettingsProvider> logger)
    {
        _localSettingsService = localSettingsService ?? throw new ArgumentNullException(nameof(localSettingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<HotkeySettings> GetEffectiveSettingsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await _localSettingsService.ReadSettingAsync<HotkeySettings>(SettingsKey) ?? new HotkeySettings();
    }

    public async Task<IReadOnlyList<ResolvedHotkeyBinding>> GetResolvedBindingsAsync(CancellationToken cancellationToken)
    {
        var resolved = new List<ResolvedHotkeyBinding>();
        foreach (var binding in (await GetEffectiveSettingsAsync(cancellationToken)).Bindings)
        {
            if (!binding.Enabled || binding.Action is not { } action)
                continue;

            if (!HotkeyKeystrokeParser.TryParse(binding.Keystroke, out uint modifiers, out uint virtualKey))
            {
                _logger.LogWarning("Hotkey {Id} for {Action} has a chord that does not parse: '{Keystroke}'.",
                    binding.HotkeyId, action, binding.Keystroke);
                continue;
            }

            resolved.Add(new ResolvedHotkeyBinding(binding.HotkeyId, action, binding.Keystroke, modifiers, virtualKey));
        }

        return resolved;
    }

    public Task SaveSettingsAsync(HotkeySettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        return _localSettingsService.SaveSettingAsync(SettingsKey, settings);
    }
}

/*
 * Reads two yes/no preferences for hotkey credential input from the local settings store, each
 * under its own fixed key. Each getter checks cancellation once, reads the value as a nullable
 * bool, and returns false when the stored value is null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Contracts.Services;

namespace SolriRio.UserActions;

public sealed class CredentialUserSettings : ICredentialUserSettings
{
    private readonly ILocalSettingsService _localSettingsService;

    internal const string AddEnterAfterInputKey = "HotkeyCredential:AddEnterAfterInput";
    internal const string AutoCreateAccountIfNotFoundKey = "HotkeyCredential:AutoCreateAccountIfNotFound";

    public CredentialUserSettings(ILocalSettingsService localSettingsService)
    {
        _localSettingsService = localSettingsService;
    }

    public async Task<bool> GetAddEnterAfterInputAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The token is not passed to the read, so a cancellation requested after the check does
        // not stop it.
        bool? value = await _localSettingsService.ReadSettingAsync<bool?>(AddEnterAfterInputKey);
        return value ?? false;
    }

    public async Task<bool> GetAutoCreateAccountIfNotFoundAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        bool? value = await _localSettingsService.ReadSettingAsync<bool?>(AutoCreateAccountIfNotFoundKey);
        return value ?? false;
    }
}

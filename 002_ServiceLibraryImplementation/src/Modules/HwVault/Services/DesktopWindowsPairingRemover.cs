using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Adapters;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Asks the desktop, which holds the Windows pairing API, to remove a vault's Windows pairing, by
/// device id or by Bluetooth address, and waits for its result message.
/// </summary>
internal sealed class DesktopWindowsPairingRemover : IWindowsPairingRemover, IWindowsPairingByAddressRemover
{
    /// <summary>With no desktop to answer, the removal counts as not done.</summary>
    internal static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(15);

    private readonly IMetaPubSub _metaPubSub;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<DesktopWindowsPairingRemover> _log;

    public DesktopWindowsPairingRemover(IMetaPubSub metaPubSub, TimeProvider timeProvider, ILogger<DesktopWindowsPairingRemover> log)
    {
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<bool> RemoveAsync(string? windowsDeviceId, string vaultId, CancellationToken cancellationToken = default)
    {
        // The reply is keyed by the device id, so without one there is nothing to ask.
        if (string.IsNullOrEmpty(windowsDeviceId))
            return Task.FromResult(false);

        return AskAsync<HwVaultRemoveWindowsPairingMessage, HwVaultRemoveWindowsPairingResultMessage>(
            new HwVaultRemoveWindowsPairingMessage { WindowsDeviceId = windowsDeviceId, VaultId = vaultId },
            r => r.WindowsDeviceId == windowsDeviceId, r => r.Removed, vaultId, cancellationToken);
    }

    public Task<bool> RemoveAsync(ulong bluetoothAddress, string? vaultId, CancellationToken cancellationToken = default)
    {
        return AskAsync<HwVaultRemoveWindowsPairingByAddressMessage, HwVaultRemoveWindowsPairingByAddressResultMessage>(
            new HwVaultRemoveWindowsPairingByAddressMessage { BluetoothAddress = bluetoothAddress, VaultId = vaultId ?? string.Empty },
            r => r.BluetoothAddress == bluetoothAddress, r => r.Removed, vaultId, cancellationToken);
    }

    private async Task<bool> AskAsync<TRequest, TResult>(TRequest request, Predicate<TResult> match, Func<TResult, bool> removed, string? vaultId, CancellationToken ct)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<TResult, Task> handler = r =>
        {
            answer.TrySetResult(removed(r));
            return Task.CompletedTask;
        };

        // Subscribed before the request goes out, so a fast reply is not missed.
        _metaPubSub.Subscribe(handler, match);
        try
        {
            await MetaPubSubUtils.SafePublish(_metaPubSub, request, _log).ConfigureAwait(false);
            return await answer.Task.WaitAsync(AnswerWindow, _timeProvider, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _log.LogWarning("No answer from the desktop on removing the Windows pairing of {HwVault}.", vaultId);
            return false;
        }
        finally
        {
            _metaPubSub.Unsubscribe(handler);
        }
    }
}

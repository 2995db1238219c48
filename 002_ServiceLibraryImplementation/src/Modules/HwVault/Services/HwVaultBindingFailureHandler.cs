/*
 * Ends a device's connection after a server-backed bind fails, handing the connection ender the
 * "binding not completed" translation key as the reason to show. The handler neither retries nor
 * changes the bind task; its log line states that the task stays queued. A null or empty hwVaultId
 * throws before anything is logged or ended.
 */
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Ends the connection after a failed server-backed bind, reporting that the binding was not completed.
/// </summary>
internal sealed class HwVaultBindingFailureHandler : IHwVaultBindingFailureHandler
{
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IHwVaultConnectionEnder _connectionEnder;
    private readonly ILogger<HwVaultBindingFailureHandler> _log;

    public HwVaultBindingFailureHandler(IHwVaultManager hwVaultManager, IHwVaultConnectionEnder connectionEnder, ILogger<HwVaultBindingFailureHandler> log)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _connectionEnder = connectionEnder ?? throw new ArgumentNullException(nameof(connectionEnder));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task EndConnectionAsync(string hwVaultId, HwVaultBindingFailureReason reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(hwVaultId);
        _log.LogInformation("Binding: ending the connection for {HwVault} — {Reason}; the bind task stays queued", _hwVaultManager.GetVaultId(hwVaultId), reason);
        // The raw hwVaultId is passed to the ender; the vault manager's ID lookup is used only for
        // the log line.
        await _connectionEnder.EndAsync(hwVaultId, "HwVault.Binding.NotCompleted");
    }
}

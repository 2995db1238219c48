/*
 * Prepares a simulated vault before a test's service starts. A separate HwVaultManager is wired
 * straight to the vault, and the test waits for its ClientConnected event. It then sets a PIN,
 * authenticates with it, and saves a "Windows" account through PasswordManagerService. The manager
 * is stopped before the method returns.
 */
using HwVaultSim;
using ServiceLibrary.Implementation.Modules.HwVault;
using Microsoft.Extensions.Logging.Abstractions;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

internal static class VaultSetup
{
    /// <summary>What the user did before: a PIN and the Windows account, with its password, stored on the vault.</summary>
    public static async Task GiveUnlockAccountAsync(SimulatedVault vault, string pin, string login, string password)
    {
        var manager = new HwVaultManager(new SimulatedVaultWatcher(vault), new SimulatedVaultConnectionFactory(vault), VaultRoot.StandIn, NullLogger<HwVaultManager>.Instance);
        var connected = new TaskCompletionSource<IHwVaultDevice>();
        // The first connected device completes the task; any later event is ignored by
        // TrySetResult.
        manager.ClientConnected += (_, e) => connected.TrySetResult(e.Device);
        manager.Start();
        // Fails with a TimeoutException if the vault does not connect within 10 seconds.
        IHwVaultDevice device = await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The device is initialized before any command is sent to it.
        await device.WaitInitializationAsync(CancellationToken.None);
        await device.SetPinAsync(new SetPinRequest(pin));
        // Authenticating with the new PIN comes before the account is written to the vault's
        // storage.
        await device.AuthenticateAsync(pin);
        await new PasswordManagerService(new HwVaultAccountStorage(device), TimeProvider.System, NullLogger<PasswordManagerService>.Instance)
            .SaveOrUpdateAccountAsync(new SaveAccountRequest { Name = "Windows", Login = login, Password = System.Text.Encoding.UTF8.GetBytes(password), LoginType = LoginType.ActiveDirectory }, CancellationToken.None);
        // The manager is stopped so that this setup connection is closed before the caller goes
        // on.
        await manager.StopAsync();
    }
}

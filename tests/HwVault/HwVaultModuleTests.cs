/*
 * Exercises the proximity-lock decider, the password manager stored on a vault and the PIN
 * changer, all against one controllable clock. AuthenticatedVaultAsync builds a simulated vault
 * and its manager on that clock and waits for the connection event. It then sets and verifies a
 * PIN and returns the ready device, which the password-manager and PIN-change tests start from.
 * The decider tests drive the same clock directly. Time passes only when a test moves Clock.Now,
 * so every timing assertion is exact rather than measured.
 */
using System.Text;
using HwVaultSim;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.Utils;
using SolriRio.Common.PasswordManager;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.HwVault;

public class HwVaultModuleTests
{
    /// <summary>
    /// Starts at a fixed instant that tests shift by hand; GetUtcNow returns whatever Now holds, so
    /// the vault's session timeout and the decider's delays react only to explicit moves.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly Clock _clock = new();

    private async Task<IHwVaultDevice> AuthenticatedVaultAsync(string pin)
    {
        var vault = new SimulatedVault("HK5-0011", 0xC0FFEE001111, _clock);
        var manager = new HwVaultManager(new SimulatedVaultWatcher(vault), new SimulatedVaultConnectionFactory(vault), VaultRoot.StandIn,
            NullLogger<HwVaultManager>.Instance, time: _clock);
        // Subscribing before Start keeps the connection event from being missed. TrySetResult
        // tolerates a second event, and the five-second WaitAsync turns a silent failure into a
        // timeout.
        var connected = new TaskCompletionSource<IHwVaultDevice>();
        manager.ClientConnected += (_, e) => connected.TrySetResult(e.Device);
        manager.Start();
        IHwVaultDevice device = await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await device.WaitInitializationAsync(CancellationToken.None);
        await device.SetPinAsync(new SetPinRequest(pin));
        Assert.IsType<AuthenticatePinResult.Success>(await device.AuthenticateAsync(pin));
        return device;
    }

    [Fact]
    public void Decider_locks_once_after_the_delay_out_of_range_and_a_return_resets_it()
    {
        var decider = new ProximityLockDecider(_clock);
        var t0 = _clock.Now;
        Assert.False(decider.EvaluateDistance("v1", 500, 200, 5, t0)); // not tracked yet
        // Tracking begins only with an unlock notice.
        decider.NotifyUnlocked("v1");

        Assert.False(decider.EvaluateDistance("v1", 500, 200, 5, t0));
        Assert.False(decider.EvaluateDistance("v1", 100, 200, 5, t0.AddSeconds(4))); // back in range
        // Here 500 is outside the range 200 and 100 is inside it. The far spell that began at t0
        // ended at 4 s, so the 5 s delay counts again from this reading at 6 s. Without that
        // reset, 6 s alone would already lock. 11 s is the first reading 5 s after the restart.
        Assert.False(decider.EvaluateDistance("v1", 500, 200, 5, t0.AddSeconds(6)));
        Assert.True(decider.EvaluateDistance("v1", 500, 200, 5, t0.AddSeconds(11)));
        // A lock fires once: after it the device is no longer tracked, so further far readings
        // return false and TrackedDeviceId is null.
        Assert.False(decider.EvaluateDistance("v1", 500, 200, 5, t0.AddSeconds(12)));
        Assert.Null(decider.TrackedDeviceId);
    }

    [Fact]
    public void Decider_locks_on_the_tracked_disconnect_or_a_silence_past_the_threshold()
    {
        var decider = new ProximityLockDecider(_clock);
        decider.NotifyUnlocked("v1");
        // A disconnect from a device other than the tracked one is ignored. The tracked one's
        // disconnect locks and ends tracking, so repeating it returns false.
        Assert.False(decider.EvaluateDisconnect("v2"));
        Assert.True(decider.EvaluateDisconnect("v1"));
        Assert.False(decider.EvaluateDisconnect("v1"));

        decider.NotifyUnlocked("v1");
        _clock.Now += TimeSpan.FromSeconds(8);
        // RecordSample returns the gap since the unlock, 8 s, and the silence is then measured
        // from this sample. At the next check only 9 s have passed since it, which is below the 10
        // s threshold.
        Assert.Equal(TimeSpan.FromSeconds(8), decider.RecordSample("v1"));
        _clock.Now += TimeSpan.FromSeconds(9);
        Assert.False(decider.EvaluateSilence("v1", TimeSpan.FromSeconds(10), out _));
        decider.RestartSilence("v1");
        _clock.Now += TimeSpan.FromSeconds(10);
        // A silence exactly equal to the threshold counts: 10 s after RestartSilence it locks,
        // reports the 10 s and stops tracking.
        Assert.True(decider.EvaluateSilence("v1", TimeSpan.FromSeconds(10), out var silence));
        Assert.Equal(TimeSpan.FromSeconds(10), silence);
        Assert.False(decider.IsTracking("v1"));
    }

    [Fact]
    public async Task Accounts_round_trip_through_the_password_manager_on_the_vault()
    {
        IHwVaultDevice device = await AuthenticatedVaultAsync("2468");
        // HwVaultAccountStorage keeps the accounts on the vault device itself.
        var manager = new PasswordManagerService(new HwVaultAccountStorage(device), _clock, NullLogger<PasswordManagerService>.Instance);

        var saved = await manager.SaveOrUpdateAccountAsync(new SaveAccountRequest
        {
            Name = "Workstation",
            Login = @"CORP\alice",
            Password = Encoding.UTF8.GetBytes("s3cret!"),
        }, CancellationToken.None);

        // A second service over the same device finds the account, so it was stored on the vault
        // and not held in the first service's memory.
        var loaded = Assert.Single(await new PasswordManagerService(new HwVaultAccountStorage(device), _clock,
            NullLogger<PasswordManagerService>.Instance).LoadAccountsAsync(CancellationToken.None));
        Assert.Equal(("Workstation", @"CORP\alice"), (loaded.Name, loaded.Login));
        Assert.Equal("s3cret!", Encoding.UTF8.GetString((await manager.GetPasswordAsync(saved.StorageId, CancellationToken.None))!));

        await manager.DeleteAccountAsync(saved.StorageId, CancellationToken.None);
        Assert.Empty(await manager.LoadAccountsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Pin_change_renews_an_expired_session_and_clears_the_mark()
    {
        IHwVaultDevice device = await AuthenticatedVaultAsync("2468");
        // The mark records a pending PIN change; a successful change has to clear it.
        HwVaultPinChangeMark.Mark(device);
        _clock.Now += TimeSpan.FromMinutes(10); // past the vault's session timeout

        // The session is already past its timeout, so success here shows the changer renews the
        // session itself from the given current PIN.
        var result = await new HwVaultPinChanger(NullLogger<HwVaultPinChanger>.Instance)
            .ChangeAsync(device, "2468", "97531", CancellationToken.None);

        Assert.IsType<ChangePinResult.Success>(result);
        Assert.False(HwVaultPinChangeMark.IsSet(device));
        // Only the new PIN is checked afterwards.
        Assert.IsType<AuthenticatePinResult.Success>(await device.AuthenticateAsync("97531"));
    }
}

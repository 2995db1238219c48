/*
 * Exercises IHwVaultDevice against a simulated vault: discovery and disconnect, setting and
 * checking the PIN, the boot and device lockouts, forced PIN change, record storage and session
 * expiry. The constructor gives each test a fresh vault and manager on a shared controllable
 * clock. ConnectAsync starts the manager and returns the first connected, initialized device, and
 * AuthenticatedAsync adds a PIN and a successful authentication. Time moves only when a test
 * advances the clock, which lets the session-timeout test cross its 60 s limit exactly.
 */
using HwVaultSim;
using Microsoft.Extensions.Logging.Abstractions;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Commands.Model.Storage;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Management;
using ZALNELIO.SDK.Client.Protocol;

namespace Security.Tests.Sdk;

public class HwVaultDeviceTests
{
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly Clock _clock = new();
    private readonly SimulatedVault _vault;
    private readonly HwVaultManager _manager;

    /// <summary>
    /// xUnit constructs the class anew for each test, so no vault state carries between tests.
    /// </summary>
    public HwVaultDeviceTests()
    {
        _vault = new SimulatedVault("HK5-0001", 0xC0FFEE001234, _clock);
        _manager = new HwVaultManager(new SimulatedVaultWatcher(_vault), new SimulatedVaultConnectionFactory(_vault), VaultRoot.StandIn,
            NullLogger<HwVaultManager>.Instance, time: _clock);
    }

    private async Task<IHwVaultDevice> ConnectAsync()
    {
        var connected = new TaskCompletionSource<IHwVaultDevice>();
        // Subscribing before Start keeps the first connection event from being lost.
        _manager.ClientConnected += (_, e) => connected.TrySetResult(e.Device);
        _manager.Start();
        IHwVaultDevice device = await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await device.WaitInitializationAsync(CancellationToken.None);
        return device;
    }

    private async Task<IHwVaultDevice> AuthenticatedAsync()
    {
        IHwVaultDevice device = await ConnectAsync();
        await device.SetPinAsync(new SetPinRequest("2468"));
        Assert.IsType<AuthenticatePinResult.Success>(await device.AuthenticateAsync("2468"));
        return device;
    }

    [Fact]
    public async Task Discovery_connects_the_vault_and_reads_its_identity()
    {
        IHwVaultDevice device = await ConnectAsync();

        Assert.Equal("HK5-0001", device.SerialNumber);
        // The manager maps the system device id back to the vault id and hands back the same
        // device instance.
        Assert.Equal(device.Id, _manager.GetVaultId(device.WindowsDeviceId));
        Assert.Same(device, _manager.TryGetConnectedDevice(device.Id));
        // A new vault has no PIN and no provisioned PAKE profile.
        Assert.Equal(AuthState.Uninitialized, device.CurrentAuth.Auth);
        Assert.Equal(PakeProfileCompatibility.NotProvisioned, device.PakeProfileCompatibility);

        var gone = new TaskCompletionSource<string>();
        _manager.ClientDisconnected += (_, e) => gone.TrySetResult(e.WindowsDeviceId);
        // Dropping the link raises ClientDisconnected with the same system device id and leaves no
        // connected vaults.
        _vault.DropLink();
        Assert.Equal(device.WindowsDeviceId, await gone.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Empty(_manager.ConnectedVaultIds);
    }

    [Fact]
    public async Task Set_pin_then_authenticate_opens_the_session()
    {
        IHwVaultDevice device = await AuthenticatedAsync();

        Assert.Equal(AuthState.Authenticated, device.CurrentAuth.Auth);
        // Setting the PIN also leaves the PAKE profile supported.
        Assert.Equal(PakeProfileCompatibility.Supported, device.PakeProfileCompatibility);
        await device.EnsureAuthenticatedAsync();
        // A two-digit PIN is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => device.SetPinAsync(new SetPinRequest("12")));
    }

    [Fact]
    public async Task Wrong_pins_lock_the_boot_then_the_device()
    {
        IHwVaultDevice device = await ConnectAsync();
        await device.SetPinAsync(new SetPinRequest("2468"));

        // WrongPin carries the tries left in this boot and then in total. Each wrong PIN lowers
        // both, from 2 and 7 down to 0 and 5.
        Assert.Equal(new AuthenticatePinResult.WrongPin(2, 7), await device.AuthenticateAsync("1111"));
        Assert.Equal(new AuthenticatePinResult.WrongPin(1, 6), await device.AuthenticateAsync("1111"));
        // The wrong PIN that uses the boot's last try locks the boot.
        Assert.Equal(new AuthenticatePinResult.WrongPin(0, 5), await device.AuthenticateAsync("1111"));
        Assert.Equal(AuthState.BootLocked, device.CurrentAuth.Auth);
        // The right PIN does not open a boot-locked device.
        Assert.Equal(new AuthenticatePinResult.BootLocked(5), await device.AuthenticateAsync("2468"));

        // A reboot restores the boot's tries; three more wrong PINs spend them and bring the total
        // from 5 down to 2.
        _vault.Reboot();
        for (int i = 0; i < 3; i++)
            await device.AuthenticateAsync("1111");
        _vault.Reboot();
        // After the next reboot only two tries remain in total, so the boot count is reported as 1
        // and 1, then 0 and 0, which locks the whole device.
        Assert.Equal(new AuthenticatePinResult.WrongPin(1, 1), await device.AuthenticateAsync("1111"));
        Assert.Equal(new AuthenticatePinResult.WrongPin(0, 0), await device.AuthenticateAsync("1111"));
        Assert.Equal(AuthState.FullLocked, device.CurrentAuth.Auth);
        _vault.Reboot();
        // The full lock holds across a reboot and against the right PIN.
        Assert.IsType<AuthenticatePinResult.FullLocked>(await device.AuthenticateAsync("2468"));
    }

    [Fact]
    public async Task A_pin_marked_for_change_must_be_changed_before_the_session_opens()
    {
        IHwVaultDevice device = await ConnectAsync();
        await device.SetPinAsync(new SetPinRequest("2468") { RequireChange = true });

        // The right PIN is accepted, but the session stays closed until the PIN is changed.
        Assert.IsType<AuthenticatePinResult.ChangeRequired>(await device.AuthenticateAsync("2468"));
        var refused = await Assert.ThrowsAsync<HwVaultCommandException>(() => device.EnsureAuthenticatedAsync());
        Assert.Equal(Hk5AuthErrorReason.PinChangeRequired, refused.AuthReason);

        // A wrong current PIN costs tries as a failed authentication does, giving 2 and 7. Reusing
        // the current PIN as the new one is rejected.
        Assert.Equal(new ChangePinResult.WrongCurrentPin(2, 7), await device.ChangePinAsync("1111", "97531"));
        Assert.IsType<ChangePinResult.NewPinRejected>(await device.ChangePinAsync("2468", "2468"));
        Assert.IsType<ChangePinResult.Success>(await device.ChangePinAsync("2468", "97531"));
        await device.EnsureAuthenticatedAsync();
    }

    [Fact]
    public async Task Storage_writes_reads_enumerates_and_deletes_records()
    {
        IHwVaultDevice device = await ConnectAsync();
        await device.SetPinAsync(new SetPinRequest("2468"));
        // With a PIN set but no authentication yet, storage access fails with ErrNotAuthenticated.
        var locked = await Assert.ThrowsAsync<HwVaultCommandException>(() => device.StorageReadAsync(1, 1));
        Assert.Equal(Hk5StatusCode.ErrNotAuthenticated, locked.Status);
        await device.AuthenticateAsync("2468");

        // The counter is read first so later checks are relative to it.
        ulong counter = await device.GetStorageCounterAsync();
        // Writing to id 0 allocates the next id, 1 and then 2, and reports true. Writing to the
        // existing id 1 overwrites it and reports false.
        Assert.Equal(new StorageWriteReply(1, true), await device.StorageWriteAsync(new StorageWriteRequest(1, 0, [1, 2])));
        Assert.Equal(new StorageWriteReply(2, true), await device.StorageWriteAsync(new StorageWriteRequest(1, 0, [3])));
        Assert.Equal(new StorageWriteReply(1, false), await device.StorageWriteAsync(new StorageWriteRequest(1, 1, [9])));
        Assert.Equal([9], await device.StorageReadAsync(1, 1));

        // Enumerating with 1 and 1 lists only record 2 here, and the counter has risen by one per
        // write.
        StorageEnumerateReply page = await device.StorageEnumerateAsync(1, 1);
        Assert.Equal([2], page.Records.Select(r => (int)r.RecordId));
        Assert.Equal(counter + 3, page.Counter);

        // The first delete removes the record and brings the counter to counter + 4. A second
        // delete of the same id returns false and leaves the counter there.
        Assert.True(await device.StorageDeleteAsync(1, 1));
        Assert.Null(await device.StorageReadAsync(1, 1));
        Assert.False(await device.StorageDeleteAsync(1, 1));
        Assert.Equal(counter + 4, await device.GetStorageCounterAsync());
    }

    [Fact]
    public async Task The_session_expires_after_the_profile_timeout()
    {
        IHwVaultDevice device = await AuthenticatedAsync();
        // The profile sets a 60 s session timeout, and moving the clock 61 s crosses it.
        await device.SetProfileAsync(new SetDeviceProfileRequest { SessionTimeoutSec = 60 });

        _clock.Now += TimeSpan.FromSeconds(61);

        await Assert.ThrowsAsync<HwVaultSessionExpiredException>(() => device.StorageReadAsync(1, 1));
        // The expiry also drops the device back to Unauthenticated.
        Assert.Equal(AuthState.Unauthenticated, device.CurrentAuth.Auth);
    }
}

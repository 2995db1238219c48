/*
 * Tests the PIN-length policy and the server-task executor for hardware vaults. Stub collaborators
 * stand in for the delivery service, binding ceremony, reset gate and wipe processor. VaultAsync
 * yields a simulated vault on the system clock, with or without a PIN set and authenticated. The
 * executor tests run against a ServerRig: tasks are queued on the fake server and fetched through
 * the rig's API and token. HwVaultTaskExecutionProcessor then runs them on the vault, and the
 * assertions check the order of executed ids, what stays queued and the outcome flags.
 */
using HwVaultSim;
using Microsoft.Extensions.Logging.Abstractions;
using Security.Tests.Server;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.HwVault;

public class HwVaultTaskTests
{
    /// <summary>
    /// fetched is the pending minimum PIN length. bindFloor, when present, both marks a pending
    /// bind task and becomes the bind profile's PinMinLen. The fetch and delivery members throw
    /// NotSupportedException, so any call to them fails the test.
    /// </summary>
    private sealed class Delivery(byte? fetched, byte? bindFloor) : IHwVaultTaskDeliveryService
    {
        public Task<HwVaultTaskFetchOutcome> FetchAndStoreAsync(IHwVaultDevice session, CancellationToken ct) => throw new NotSupportedException();
        public Task<HwVaultTaskDeliveryOutcome> DeliverPendingTasksAsync(IHwVaultDevice session, CancellationToken ct) => throw new NotSupportedException();
        public Task<HwVaultTaskSessionGate> DeliverPendingProfileAsync(IHwVaultDevice session, CancellationToken ct) => throw new NotSupportedException();
        public void ClearPendingTasks(IHwVaultDevice session) { }
        public bool HasPendingBindTask(IHwVaultDevice session) => bindFloor is not null;
        public HardwareVaultTaskResponse? GetPendingWipeTask(IHwVaultDevice session) => null;
        public byte? GetPendingPinMinLength(IHwVaultDevice session) => fetched;
        public HardwareVaultProfilePayload? GetPendingBindProfile(IHwVaultDevice session) =>
            bindFloor is null ? null : new HardwareVaultProfilePayload { PinMinLen = bindFloor };
    }

    /// <summary>
    /// Returns a fixed outcome and counts how many times the processor ran it.
    /// </summary>
    private sealed class Ceremony(HwVaultBindingOutcome outcome) : IHwVaultBindingCeremony
    {
        public int Runs;
        public Task<HwVaultBindingOutcome> ExecuteAsync(IHwVaultDevice session, string serverUrl, string token, CancellationToken ct)
        {
            Runs++;
            return Task.FromResult(outcome);
        }
    }

    /// <summary>
    /// Never reports a reset as required and refuses every request for one.
    /// </summary>
    private sealed class ResetGate : IHwVaultBindingResetGate
    {
        public bool IsResetRequired(IHwVaultDevice device) => false;
        public Task<bool> TryRequestResetAsync(IHwVaultDevice device) => Task.FromResult(false);
    }

    private sealed class Wipe : IHwVaultServerWipeProcessor
    {
        /// <summary>
        /// Ids of the wipe tasks handed to the processor, in the order they ran.
        /// </summary>
        public List<string> Ran = [];
        public Task<HwVaultServerWipeOutcome> RunAsync(IHwVaultDevice device, HardwareVaultTaskResponse wipeTask, CancellationToken ct)
        {
            Ran.Add(wipeTask.Id);
            return Task.FromResult(HwVaultServerWipeOutcome.Completed);
        }
    }

    private static async Task<IHwVaultDevice> VaultAsync(string serial, string? pin)
    {
        var vault = new SimulatedVault(serial, 0xC0FFEE002222, TimeProvider.System);
        var manager = new HwVaultManager(new SimulatedVaultWatcher(vault), new SimulatedVaultConnectionFactory(vault), VaultRoot.StandIn,
            NullLogger<HwVaultManager>.Instance);
        var connected = new TaskCompletionSource<IHwVaultDevice>();
        manager.ClientConnected += (_, e) => connected.TrySetResult(e.Device);
        manager.Start();
        IHwVaultDevice device = await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await device.WaitInitializationAsync(CancellationToken.None);
        // With a null PIN the vault stays uninitialized, the state the policy test needs for its
        // second half.
        if (pin is not null)
        {
            await device.SetPinAsync(new SetPinRequest(pin));
            Assert.IsType<AuthenticatePinResult.Success>(await device.AuthenticateAsync(pin));
        }
        return device;
    }

    [Fact]
    public async Task Pin_policy_takes_the_highest_floor_and_before_the_first_pin_the_bind_profile_alone()
    {
        IHwVaultDevice device = await VaultAsync("HK5-0021", "2468");
        // With a PIN set, the rule takes the higher of the two floors: 6 from the fetched tasks
        // and 8 from the bind profile give 8. With no bind profile, the fetched 6 stands alone.
        Assert.Equal(8, new HwVaultPinPolicy(new Delivery(6, 8)).GetSetPinRule(device).MinimumLength);
        Assert.Equal(6, new HwVaultPinPolicy(new Delivery(6, null)).GetMinimumPinLength(device));
        // Once a PIN exists the rule carries no profile, even while a bind is pending.
        Assert.Null(new HwVaultPinPolicy(new Delivery(6, 8)).GetSetPinRule(device).Profile);

        IHwVaultDevice fresh = await VaultAsync("HK5-0022", null);
        Assert.Equal(AuthState.Uninitialized, fresh.CurrentAuth.Auth);
        // Before the first PIN only the bind profile counts: its 3 wins over the fetched 9, and
        // the rule carries that profile.
        var rule = new HwVaultPinPolicy(new Delivery(9, 3)).GetSetPinRule(fresh);
        Assert.Equal(3, rule.MinimumLength);
        Assert.Equal((byte)3, rule.Profile!.PinMinLen);
    }

    /// <summary>
    /// Wires a processor to the rig's API, token store and server address, with the stubs for
    /// binding, reset and wipe and a real profile reader.
    /// </summary>
    private static HwVaultTaskExecutionProcessor Processor(ServerRig rig, Ceremony ceremony, Wipe wipe) =>
        new(rig.Api, rig.Tokens, rig.Address, ceremony, new ResetGate(), wipe,
            new HwVaultProfilePayloadReader(NullLogger<HwVaultProfilePayloadReader>.Instance), TimeProvider.System,
            NullLogger<HwVaultTaskExecutionProcessor>.Instance);

    /// <summary>
    /// Reads the server's current queue for a serial, authenticating with the token the rig holds
    /// for its address.
    /// </summary>
    private static async Task<IReadOnlyList<HardwareVaultTaskResponse>> TasksAsync(ServerRig rig, string serial) =>
        await rig.Api.GetVaultTasksAsync(rig.Address.Address, serial, (await rig.Tokens.GetToken(rig.Address.Address))!);

    [Fact]
    public async Task Account_and_profile_tasks_run_on_the_vault_and_are_acknowledged()
    {
        await using var rig = await ServerRig.StartAsync();
        await rig.ConnectAsync();
        IHwVaultDevice device = await VaultAsync("HK5-0023", "2468");
        // Each queue call returns the task's server id, which is used below to check order and
        // acknowledgement. The account payloads are opaque bytes here; the profile payload is
        // JSON.
        string write = rig.Server.QueueVaultTask("HK5-0023", HardwareVaultTaskType.SyncAccount, Convert.ToBase64String([1, 1, 7, 0, 0x41, 0x42]));
        string delete = rig.Server.QueueVaultTask("HK5-0023", HardwareVaultTaskType.DeleteAccount, Convert.ToBase64String([2, 1, 7, 0]));
        string profile = rig.Server.QueueVaultTask("HK5-0023", HardwareVaultTaskType.SyncProfile, "{\"pinMinLen\":6}");
        // A task type the processor does not know.
        string unknown = rig.Server.QueueVaultTask("HK5-0023", "no_such_kind", null);

        var result = await Processor(rig, new Ceremony(HwVaultBindingOutcome.Bound), new Wipe())
            .ExecuteAsync(device, await TasksAsync(rig, "HK5-0023"), CancellationToken.None);

        // The profile task runs ahead of the account tasks even though it was queued after them,
        // and the unknown task is not among those executed.
        Assert.Equal([profile, write, delete], result.ExecutedTaskIds);
        Assert.True(result.AccountsChanged);
        // The profile's pinMinLen has reached the device.
        Assert.Equal((byte)6, device.PinMinLength);
        // Allows for acknowledgements landing after ExecuteAsync returns by polling the queue for
        // up to 50 rounds of 100 ms until only one task is left.
        for (int i = 0; i < 50 && (await TasksAsync(rig, "HK5-0023")).Count > 1; i++)
            await Task.Delay(100);
        Assert.Equal(unknown, Assert.Single(await TasksAsync(rig, "HK5-0023")).Id); // skipped, stays queued
    }

    [Fact]
    public async Task A_wipe_runs_alone_and_a_bind_that_fails_halts_the_batch()
    {
        await using var rig = await ServerRig.StartAsync();
        await rig.ConnectAsync();
        IHwVaultDevice device = await VaultAsync("HK5-0024", "2468");
        rig.Server.QueueVaultTask("HK5-0024", HardwareVaultTaskType.SyncProfile, "{\"pinMinLen\":6}");
        // A wipe is queued behind a profile task.
        string wipeId = rig.Server.QueueVaultTask("HK5-0024", HardwareVaultTaskType.Wipe, null);
        var wipe = new Wipe();
        var wiped = await Processor(rig, new Ceremony(HwVaultBindingOutcome.Bound), wipe)
            .ExecuteAsync(device, await TasksAsync(rig, "HK5-0024"), CancellationToken.None);
        // Only the wipe runs and the profile task is not executed. The wipe's result is reported
        // through ServerWipe, not ExecutedTaskIds.
        Assert.Equal([wipeId], wipe.Ran);
        Assert.Equal(HwVaultServerWipeOutcome.Completed, wiped.ServerWipe);
        Assert.Empty(wiped.ExecutedTaskIds);

        // These tasks are built locally rather than queued on the server, and listed profile
        // first, bind second.
        var tasks = new[]
        {
            new HardwareVaultTaskResponse { Id = "p", Type = HardwareVaultTaskType.SyncProfile, Data = "{\"pinMinLen\":5}" },
            new HardwareVaultTaskResponse { Id = "b", Type = HardwareVaultTaskType.Bind },
        };
        var ceremony = new Ceremony(HwVaultBindingOutcome.NotConfirmed);
        var halted = await Processor(rig, ceremony, new Wipe()).ExecuteAsync(device, tasks, CancellationToken.None);
        // A bind that is not confirmed stops the batch after a single ceremony run.
        Assert.Equal(1, ceremony.Runs);
        Assert.True(halted.BindingIncomplete);
        Assert.Empty(halted.ExecutedTaskIds); // the bind runs first, the profile stays queued

        // With the bind confirmed, the bind runs before the profile and both are reported.
        var bound = await Processor(rig, new Ceremony(HwVaultBindingOutcome.Bound), new Wipe()).ExecuteAsync(device, tasks, CancellationToken.None);
        Assert.Equal(["b", "p"], bound.ExecutedTaskIds);
        Assert.True(bound.BindCompleted);
    }
}

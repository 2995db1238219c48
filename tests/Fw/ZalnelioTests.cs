/*
 * Exercises the firmware library and the CLI against a simulated USB bus with a key and a dongle,
 * plus a catalog server offering two versions of each variant. Both are created fresh for each
 * test. InitializeAsync points the catalog's default address at that server, so CLI updates
 * download from it. The CLI runs in-process through its assembly's entry point with stdout
 * captured. HeldReplies lets a test split an SMP reply to exercise timeout recovery. Other tests
 * cover image parsing, update stages, refused swaps, device logs, live log following and the
 * variant rules.
 */
using System.Collections.Concurrent;
using System.Reflection;
using ZALNELIO.Cli;
using ZALNELIO.FwUpdate;
using ZalnelioDevice;

namespace Security.Tests.Fw;

/// <summary>
/// The firmware library and the `zalnelio` CLI against the simulated key and dongle. One class, in the
/// service's collection, so the tests that put a simulated bus at the library's static seams (UsbPorts; the
/// service's stand-ins put theirs there too) never run side by side.
/// </summary>
[Collection("service pipe")]
public sealed class ZalnelioTests : IAsyncLifetime
{
    private SimulatedUsb _usb = null!;
    private CatalogServer _catalog = null!;

    public async Task InitializeAsync()
    {
        // The sample bus lists the key first and the dongle second, which is what the Key and
        // Dongle properties rely on.
        _usb = SimulatedUsb.Sample();
        // A short boot delay keeps resets quick.
        _usb.Devices.ForEach(d => d.BootDelay = TimeSpan.FromMilliseconds(100));
        _usb.Install();
        // Four images: each of two variants at 5.1.0 and 5.2.0.
        _catalog = await CatalogServer.StartAsync(
            from variant in new[] { "SECKEY", "DONGLE" }
            from version in new[] { "5.1.0", "5.2.0" }
            select ("ZALNELIO0", variant, McubootImageBuilder.Firmware(variant, version)));
        // A static default, which is another reason these tests share one collection.
        ProductionServerCatalog.DefaultAddress = _catalog.Address;
    }

    public async Task DisposeAsync() => await _catalog.DisposeAsync();

    private SimulatedDevice Key => _usb.Devices[0];
    private SimulatedDevice Dongle => _usb.Devices[1];
    /// <summary>
    /// Finds the handle whose parent instance id ends with the device serial; Single throws if none
    /// or several match.
    /// </summary>
    private string HandleOf(SimulatedDevice d) => _usb.Enumerate().Single(i => i.ParentInstanceId.EndsWith(d.Serial)).Handle;

    private static async Task<(int Exit, string Stdout)> Zalnelio(params string[] args)
    {
        var stdout = new StringWriter();
        // Console.Out is restored in finally, even if the entry point throws.
        var saved = Console.Out;
        Console.SetOut(stdout);
        try
        {
            // The args array is passed as the entry point's single parameter.
            var result = typeof(InstallCommand).Assembly.EntryPoint!.Invoke(null, [args]);
            // Handles both an async Main returning Task<int> and a synchronous one returning int.
            return (result is Task<int> task ? await task : (int)result!, stdout.ToString());
        }
        finally { Console.SetOut(saved); }
    }

    [Fact]
    public void McubootImage_reads_version_and_sha256_tlv()
    {
        var image = McubootImageBuilder.Firmware("SECKEY", "5.2.7");
        Assert.Equal("5.2.7", McubootVersion.FromImage(image).ToString());
        Assert.Equal(McubootImageBuilder.Inspect(image).Hash, McubootImage.TryReadSha256(image));
        // Corrupting the first byte makes both readers reject the image, so each returns null.
        image[0] ^= 0xFF;
        Assert.Null(McubootVersion.FromImage(image));
        Assert.Null(McubootImage.TryReadSha256(image));
    }

    [Fact]
    public async Task Update_uploads_tests_resets_verifies_and_confirms_then_refuses_the_same_image()
    {
        var image = McubootImageBuilder.Firmware("SECKEY", "5.2.0");
        var stages = new List<UpdateStage>();
        await using (var client = await FirmwareUpdateClient.ConnectAsync(new UsbHandleSmpConnector(HandleOf(Key))))
        {
            var result = await client.UpdateAsync(image, stages: new SyncProgress<UpdateStage>(stages.Add));
            Assert.Equal(new UpdateResult("5.2.0", true, true), result);
        }
        // Every stage is reported once, in the order the enum declares them.
        Assert.Equal(Enum.GetValues<UpdateStage>(), stages);
        Assert.Equal(image, Key.Primary);
        Assert.Equal(2, Key.Boot);

        await using var again = await FirmwareUpdateClient.ConnectAsync(new UsbHandleSmpConnector(HandleOf(Key)));
        // Offering the same image again is refused.
        var refused = await Assert.ThrowsAsync<SmpException>(() => again.UpdateAsync(image));
        Assert.Contains("already running this exact image", refused.Message);
    }

    [Fact]
    public async Task Update_reports_a_swap_the_bootloader_refused()
    {
        await using var client = await FirmwareUpdateClient.ConnectAsync(new UsbHandleSmpConnector(HandleOf(Key)));
        var older = McubootImageBuilder.Firmware("SECKEY", "5.0.9");
        // 5.0.9 is older than the running 5.1.0; the key stays on 5.1.0.
        var refused = await Assert.ThrowsAsync<SmpException>(() => client.UpdateAsync(older));
        Assert.Contains("refused to swap", refused.Message);
        Assert.Equal("5.1.0", Key.Version);
    }

    [Fact]
    public async Task A_reply_cut_by_its_timeout_is_read_whole_and_dropped_so_the_next_request_gets_its_own()
    {
        var link = new HeldReplies(Key);
        await using var session = new SmpSession(link) { RequestTimeout = TimeSpan.FromMilliseconds(200) };
        var first = session.ReadImageStateAsync();
        // Take blocks until the key has produced its reply to the first request; only its first 10
        // bytes reach the session before the 200 ms timeout.
        var late = link.Replies.Take();
        link.Deliver(late[..10]);
        await Assert.ThrowsAsync<SmpTimeoutException>(() => first);

        // The rest of the stale reply arrives late; the session must consume it whole and drop it.
        link.Deliver(late[10..]);
        session.RequestTimeout = TimeSpan.FromSeconds(2);
        var second = session.ReadImageStateAsync();
        link.Deliver(link.Replies.Take());
        // The active version 5.1.0 shows that the second request got its own reply, not the
        // leftover one.
        Assert.Equal("5.1.0", (await second).Active?.Version);
    }

    [Fact]
    public async Task Cli_list_and_info_describe_each_device()
    {
        var (exit, json) = await Zalnelio("list", "--json");
        Assert.Equal(0, exit);
        Assert.Contains("\"firmware\": \"DONGLE\"", json);
        (exit, json) = await Zalnelio("info", "--device", HandleOf(Key), "--json");
        Assert.Equal(0, exit);
        // The key's serial and its signed identity appear in the info output.
        Assert.Contains("\"value\": \"ZK5-000123\"", json);
        Assert.Contains("\"identitySigned\": true", json);
    }

    [Fact]
    public async Task Cli_update_takes_the_newest_catalog_build_and_change_role_makes_a_dongle_a_key()
    {
        // The first update installs the newest catalog build, 5.2.0; the second finds it current.
        Assert.Equal(0, (await Zalnelio("update", "--device", HandleOf(Key), "--no-interactive")).Exit);
        Assert.Equal("5.2.0", Key.Version);
        Assert.Equal(0, (await Zalnelio("update", "--device", HandleOf(Key), "--no-interactive")).Exit);
        Assert.Equal(2, Key.Boot);   // already current: nothing installed

        // The dongle says its variant in lower case; the role rules still know it.
        var handle = HandleOf(Dongle);
        // Under --no-interactive a role change without --yes exits 2; with --yes it succeeds, the
        // product id changes and the handle stays the same.
        Assert.Equal(2, (await Zalnelio("change-role", "--device", handle, "--no-interactive")).Exit);
        Assert.Equal(0, (await Zalnelio("change-role", "--device", handle, "--yes", "--no-interactive")).Exit);
        Assert.Equal(0x520C, Dongle.ProductId);
        Assert.Equal(handle, HandleOf(Dongle));
    }

    [Fact]
    public async Task Cli_update_from_a_file_follows_its_metadata_variant()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "zephyr.signed.bin");
        File.WriteAllBytes(file, McubootImageBuilder.Firmware("DONGLE", "5.3.0"));
        File.WriteAllText(Path.Combine(dir, "zephyr.metadata.json"), "{\"variant\":\"DONGLE\"}");
        // The metadata names DONGLE, so the file is refused for the key (exit 2) and installed on
        // the dongle.
        Assert.Equal(2, (await Zalnelio("update", file, "--device", HandleOf(Key), "--no-interactive")).Exit);
        Assert.Equal(0, (await Zalnelio("update", file, "--device", HandleOf(Dongle), "--no-interactive")).Exit);
        Assert.Equal("5.3.0", Dongle.Version);
    }

    [Fact]
    public async Task Cli_log_reads_every_record_of_key_and_dongle_across_chunked_pages()
    {
        // One temp file, reused as the output for each device.
        var output = Path.GetTempFileName();
        foreach (var device in _usb.Devices)
        {
            Assert.Equal(0, (await Zalnelio("log", "--device", HandleOf(device), "--json", "--output", output)).Exit);
            var json = File.ReadAllText(output);
            Assert.Contains("\"Count\": 4", json);
            Assert.Contains("page39=ok", json);   // the long record, stitched from its chunks
        }
        // --last 1 keeps only the newest record, which is the long one, so "power-on" is dropped.
        await Zalnelio("log", "--device", HandleOf(Key), "--last", "1", "--json", "--output", output);
        Assert.DoesNotContain("power-on", File.ReadAllText(output));
        Assert.Contains("page39=ok", File.ReadAllText(output));
    }

    [Fact]
    public void Key_log_page_past_the_newest_record_is_the_header_alone()
    {
        using var channel = new Hk5CommandChannel(_usb.Enumerate().First(d => d.Variant == "SECKEY").CommandPortName!);
        // An index past the newest record returns a page with End set and no entries, but Count
        // still reports 4.
        var page = DeviceLogPage.Parse(channel.TryGetLogPage(uint.MaxValue, 0).Page);
        Assert.True(page.End);
        Assert.Empty(page.Entries);
        Assert.Equal(4u, page.Count);
    }

    [Fact]
    public async Task Live_log_follow_picks_the_port_up_again_after_a_reset()
    {
        var key = _usb.Enumerate().First(d => d.Variant == "SECKEY");
        var lines = new List<string>();
        var events = new List<LiveLogPortEvent>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The resolver re-reads the bus each time, so it finds the port again after the reset; the
        // port is checked every 50 ms.
        var follower = new LiveLogFollower(() => _usb.Enumerate().FirstOrDefault(d => d.Handle == key.Handle)?.LogPortName,
            checkInterval: TimeSpan.FromMilliseconds(50));
        var follow = follower.FollowAsync(key.LogPortName!, l => { lock (lines) lines.Add(l); },
            (e, _) => { events.Add(e); if (e == LiveLogPortEvent.Reopened) stop.CancelAfter(300); }, stop.Token);
        // Lets following begin before the reset.
        await Task.Delay(300);
        await Key.ResetAsync();
        await follow;
        Assert.Equal([LiveLogPortEvent.Lost, LiveLogPortEvent.Reopened], events);
        Assert.Contains("*** Booting ZALNELIO SECKEY 5.1.0 (boot 2) ***", lines);
    }

    /// <summary>
    /// help exits 0; an unknown verb, --follow with --json, and --latest with --version each exit
    /// 2.
    /// </summary>
    [Theory]
    [InlineData(0, "help")]
    [InlineData(2, "frobnicate")]
    [InlineData(2, "log", "--follow", "--json")]
    [InlineData(2, "update", "--latest", "--version", "5.2.0")]
    public async Task Cli_exit_codes_for_help_and_usage_errors(int expected, params string[] args) =>
        Assert.Equal(expected, (await Zalnelio(args)).Exit);

    [Fact]
    public void Variant_rules_keep_update_and_change_role_apart()
    {
        // An update keeps the running variant, while a role change on a SECKEY targets DONGLE.
        Assert.Equal("SECKEY", InstallCommand.ResolveAllowedVariant(Verb.Update, "SECKEY", null));
        Assert.Equal("DONGLE", InstallCommand.ResolveAllowedVariant(Verb.ChangeRole, "SECKEY", null));
        // Asking for a role change to DONGLE on a DONGLE is a usage error.
        Assert.Equal(ExitCode.Usage, Assert.Throws<CliFailure>(() => InstallCommand.ResolveAllowedVariant(Verb.ChangeRole, "DONGLE", "DONGLE")).Code);
        var dongleImage = new PendingImage([], "DONGLE", "x");
        Assert.Throws<CliFailure>(() => InstallCommand.EnforceVariantRule(Verb.Update, dongleImage, "SECKEY", "SECKEY"));
        InstallCommand.EnforceVariantRule(Verb.ChangeRole, dongleImage, "SECKEY", "DONGLE");
        Assert.Throws<CliFailure>(() => InstallCommand.EnforceNotOlderThanRunning(new McubootVersion(5, 0, 9, 0), "5.1.0"));
        InstallCommand.EnforceNotOlderThanRunning(new McubootVersion(5, 1, 0, 0), "5.1.0");
        var entries = new[] { new FirmwareCatalogEntry("a", "5.2.0", "SECKEY"), new FirmwareCatalogEntry("b", "5.10.0", "SECKEY"), new FirmwareCatalogEntry("c", "9.0.0", "DONGLE") };
        // Only SECKEY entries are listed, newest first, compared numerically: 5.10.0 comes before
        // 5.2.0.
        Assert.Equal(["b", "a"], FirmwareSelector.ForVariant(entries, "SECKEY").Select(e => e.Id));
        // A version equal to the running one is not newer.
        Assert.False(FirmwareSelector.IsNewerThanRunning(entries[1], "5.10.0"));
    }

    /// <summary>The key's SMP answers, held until the test hands them on in the pieces it chooses.</summary>
    private sealed class HeldReplies(SimulatedDevice device) : ISmpTransport
    {
        /// <summary>
        /// Replies wait here until Deliver; nothing reaches the session on its own.
        /// </summary>
        public BlockingCollection<byte[]> Replies { get; } = [];
        public event EventHandler<ReadOnlyMemory<byte>>? NotificationReceived;
        public int MaxWriteSize => 1230;

        public Task SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
        {
            // The device's reply is computed at send time but held back.
            Replies.Add(device.HandleSmp(frame.ToArray()));
            return Task.CompletedTask;
        }

        public void Deliver(byte[] bytes) => NotificationReceived?.Invoke(this, bytes);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Report calls the action directly on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context. The stage list is therefore complete when UpdateAsync returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

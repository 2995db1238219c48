/*
 * Checks that the settings manager round-trips its file, announces saves and reloads, and falls
 * back to defaults on an unparsable file. Also checks that SemaphoreQueue admits its waiters in
 * arrival order.
 */
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.IO;
using SolriRio.Common.Settings;
using SolriRio.Common.Threading;

namespace Security.Tests.Common;

public class SettingsAndQueueTests
{
    [Fact]
    public void Settings_are_saved_to_their_file_read_back_by_a_new_manager_and_announced()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "service.json");
        // Neither the file nor its folder exists yet, so the first read yields defaults:
        // ProximityLockDistance 10 and LockDelay 3.
        var manager = new SettingsManager<ServiceSettings>(path, new JsonFileSerializer());
        var changes = new List<int>();
        manager.SettingsChanged += (_, e) => changes.Add(e.NewSettings.LockDelay);
        // The first read loads the file; only a save or a reload announces a change.
        Assert.Equal(10, manager.Settings.ProximityLockDistance);

        var settings = manager.Settings;
        settings.LockDelay = 7;
        // What a reader holds is a copy until it is saved.
        Assert.Equal(3, manager.Settings.LockDelay);
        manager.SaveSettings(settings);

        Assert.Equal(new[] { 7 }, changes);
        // A second manager on the same path reads the saved value from the file.
        Assert.Equal(7, new SettingsManager<ServiceSettings>(path, new JsonFileSerializer()).Settings.LockDelay);

        File.WriteAllText(path, "{ not json");
        // The unparsable file makes LoadSettings return the default of 3, and that reload is
        // announced too.
        Assert.Equal(3, manager.LoadSettings().LockDelay);
        Assert.Equal(new[] { 7, 3 }, changes);
    }

    [Fact]
    public async Task The_semaphore_queue_lets_waiters_in_in_the_order_they_came()
    {
        var queue = new SemaphoreQueue(1, 1);
        // The test takes the only slot, so all five waiters queue behind it.
        await queue.WaitAsync();
        var order = new List<int>();
        // Each admitted waiter records its index and releases the slot for the next one.
        var waiters = Enumerable.Range(1, 5).Select(i => queue.WaitAsync().ContinueWith(_ => { lock (order) order.Add(i); queue.Release(); })).ToArray();
        queue.Release();
        await Task.WhenAll(waiters);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, order);
        // Releasing beyond the maximum count of 1 throws.
        Assert.Throws<SemaphoreFullException>(() => queue.Release());
    }
}

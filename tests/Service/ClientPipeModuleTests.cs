/*
 * Builds ClientPipeModule by hand on its own bus and checks that saving the service settings sends
 * ServiceSettingsChangedMessage over SolriRioServicePipe to a desktop PubSubPipeClient. The pipe
 * is opened before the client connects. The client subscribes locally and on the server before the
 * settings are saved.
 */
using BlePhone;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.ClientPipe;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.IO;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Settings;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class ClientPipeModuleTests
{
    [Fact]
    public async Task A_settings_change_reaches_the_desktop_over_the_service_pipe()
    {
        var bus = new MetaPubSub();
        // A settings path under a fresh temp folder, so settings left by another test are never
        // read.
        var settings = new SettingsManager<ServiceSettings>(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "service.json"), new JsonFileSerializer());
        using var pipeServer = new PubSubPipeServer(bus);
        var module = new ClientPipeModule(settings, pipeServer, new PoweredRadioMonitor(), bus,
            new FileServerAddressSetting(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), NullLogger<ClientPipeModule>.Instance);
        module.OpenPipe();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var changed = new TaskCompletionSource<ServiceSettingsChangedMessage>();
        // The first read of the settings loads them, which is announced too; the change is the one that turns updates off.
        desktop.MetaPubSub.Subscribe<ServiceSettingsChangedMessage>(m => { if (!m.AutomaticallyCheckForUpdates) changed.TrySetResult(m); return Task.CompletedTask; });
        await desktop.TrySubscribeOnServer<ServiceSettingsChangedMessage>();

        // Read, change and save: the save is what must be announced, with
        // AutomaticallyCheckForUpdates false.
        var update = settings.Settings;
        update.AutomaticallyCheckForUpdates = false;
        settings.SaveSettings(update);
        // Fails with TimeoutException if no such message arrives within 30 s.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}

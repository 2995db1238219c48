/*
 * Tests the service's link to the management server, with a test server started in-process. The
 * first test joins the server, asks over the pipe for ConnectToServerMessage, and checks the reply
 * against what the server recorded. Those checks are the registration, the connection id and the
 * version status. The second test runs a host with an empty server address, so a lock and a logoff
 * are stored as two files in the "Events" folder. It then restarts on the same data folder with
 * the real address. The two events must reach the server, and the folder must empty.
 */
using ManagementServer;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.PubSubMessages.Server.Messages;
using SolriRio.Common.Utils.WorkstationHelper;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class ServerServiceTests
{
    [Fact]
    public async Task Asked_by_the_desktop_the_service_signs_up_with_the_management_server_and_connects()
    {
        await using var server = await StandInServer.StartAsync();
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, data);
        workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using var host = builder.Build();
        // Join gives the host the server address; here that is the address of the test server.
        StandIns.Join(host, workstation, server.Address.ToString());
        await host.StartAsync();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        // One request does the whole sign-up and connect; the reply comes back once it is
        // finished, or after 60000 ms.
        var reply = await desktop.ProcessOnServer<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 60000);

        Assert.Null(reply.Failure);
        // The workstation id is read from the file the service wrote in its data folder, trimmed
        // of surrounding whitespace.
        string workstationId = File.ReadAllText(Path.Combine(data, "workstation-id")).Trim();
        Assert.True(server.IsRegistered(workstationId));
        Assert.Equal(server.ConnectionOf(workstationId), reply.ServerConnectionId);
        // The version status is compared as a string.
        Assert.Equal("Ok", reply.VersionCompatibilityStatus);
        await host.StopAsync();
    }

    [Fact]
    public async Task A_session_lock_and_logoff_are_kept_as_audit_events_and_sent_to_the_server_when_the_service_starts_again()
    {
        await using var server = await StandInServer.StartAsync();
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Audit events are kept as one file per event in this subfolder of the data folder.
        string events = Path.Combine(data, "Events");

        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, data);
        uint ann = workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using (var host = builder.Build())
        {
            // No server address yet: the event stays in the store.
            StandIns.Join(host, workstation, "");
            await host.StartAsync();
            // The builder runs beside the host's start; the client pipe opens once the audit module exists.
            using (var desktop = new PubSubPipeClient("SolriRioServicePipe"))
                await desktop.ConnectToServer(30000);
            workstation.Lock(ann);
            workstation.Logoff(ann);
            // Polls every 20 ms, up to 300 times (about 6 seconds), until the folder exists and
            // holds exactly the two events.
            for (int i = 0; i < 300 && !(Directory.Exists(events) && Directory.EnumerateFiles(events).Count() == 2); i++) await Task.Delay(20);
            Assert.Equal(2, Directory.EnumerateFiles(events).Count());
            await host.StopAsync();
        }

        var again = SolriRio.Service.Program.CreateBuilder([]);
        var next = StandIns.Add(again, data);
        using var restarted = again.Build();
        // The same data folder is used, so the restarted host finds the two stored events; this
        // time it has a server address.
        StandIns.Join(restarted, next, server.Address.ToString());
        await restarted.StartAsync();
        for (int i = 0; i < 500 && server.Events.Count < 2; i++) await Task.Delay(20);
        // The event types are sorted before comparing, so the order in which they were sent does
        // not matter.
        Assert.Equal(["workstation_locked", "workstation_logged_off"], server.Events.Values.Select(e => e.GetProperty("eventType").GetString()).Order());
        for (int i = 0; i < 300 && Directory.EnumerateFiles(events).Any(); i++) await Task.Delay(20);
        // Once sent, the stored event files are deleted from the folder.
        Assert.Empty(Directory.EnumerateFiles(events));
        await restarted.StopAsync();
    }
}

/*
 * Checks that the desktop can move the service to another management server and that the choice
 * survives a restart. Two servers are started. The first host joins the first server, and the
 * desktop's settings observer must report that address. A ChangeServerAddressMessage over the pipe
 * switches to the second server and writes it to the "server-address" file; a blank address is
 * refused. A second host is then built on the same data folder and joined with the first address
 * again. Its connection is expected on the second server, because the saved address wins.
 */
using ManagementServer;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.Server.Messages;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Modules.ServiceSettingsObserver;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class ServerAddressServiceTests
{
    [Fact]
    public async Task The_desktop_changes_the_server_address_to_another_server_which_a_restarted_service_connects_to_and_a_blank_one_is_refused()
    {
        // Both servers are disposed asynchronously when the test ends, after both hosts have
        // stopped.
        await using var first = await StandInServer.StartAsync();
        await using var second = await StandInServer.StartAsync();
        // Both hosts share this one data folder, so the files written by the first host are read
        // by the restarted one.
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, data);
        workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using (var host = builder.Build())
        {
            StandIns.Join(host, workstation, first.Address.ToString());
            await host.StartAsync();
            try
            {
                using var desktop = Security.Tests.App.DesktopHost.Build();
                await SolriRio.App.StartServicesAsync(desktop.Services);
                var settings = desktop.Services.GetRequiredService<IServiceSettingsObserver>();
                Assert.True(await Wait.Until(() => settings.ServerAddress == first.Address.ToString()));

                var pipe = desktop.Services.GetRequiredService<IPubSubPipeClient>();
                // The reply carries a Failure value, and it is null on success; the request waits
                // up to 60000 ms.
                var changed = await pipe.ProcessOnServer<ChangeServerAddressMessage, ChangeServerAddressMessageReply>(new ChangeServerAddressMessage(second.Address.ToString()), 60000);
                Assert.Null(changed.Failure);
                Assert.True(await Wait.Until(() => settings.ServerAddress == second.Address.ToString()));
                // The new address is stored in the data folder as the whole content of the
                // "server-address" file.
                Assert.Equal(second.Address.ToString(), File.ReadAllText(Path.Combine(data, "server-address")));
                // A string holding only a space is refused, the same as an empty one.
                var blank = await pipe.ProcessOnServer<ChangeServerAddressMessage, ChangeServerAddressMessageReply>(new ChangeServerAddressMessage(" "), 60000);
                Assert.Equal(ServerFailure.AddressIsEmpty, blank.Failure);
            }
            finally
            {
                // The host is stopped even when an assertion fails, so the pipe name is free for
                // the restarted host below.
                await host.StopAsync();
            }
        }

        // The run gives the first server again; the saved address wins.
        var again = SolriRio.Service.Program.CreateBuilder([]);
        var next = StandIns.Add(again, data);
        using var restarted = again.Build();
        // The first address is passed again; the assertion at the end shows that the saved address
        // is used instead.
        StandIns.Join(restarted, next, first.Address.ToString());
        await restarted.StartAsync();
        try
        {
            using var client = new PubSubPipeClient("SolriRioServicePipe");
            await client.ConnectToServer(30000);
            var reply = await client.ProcessOnServer<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 60000);
            Assert.Null(reply.Failure);
            // The hub may see the connection a moment after the client does.
            string workstationId = File.ReadAllText(Path.Combine(data, "workstation-id")).Trim();
            // Polls until the second server records a connection for this workstation id that
            // equals the id in the reply.
            Assert.True(await Wait.Until(() => second.ConnectionOf(workstationId) == reply.ServerConnectionId));
        }
        finally
        {
            await restarted.StopAsync();
        }
    }
}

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
        StandIns.Join(host, workstation, server.Address.ToString());
        await host.StartAsync();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var reply = await desktop.ProcessOnServer<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 60000);

        Assert.Null(reply.Failure);
        string workstationId = File.ReadAllText(Path.Combine(data, "workstation-id")).Trim();
        Assert.True(server.IsRegistered(workstationId));
        Assert.Equal(server.ConnectionOf(workstationId), reply.ServerConnectionId);
        await host.StopAsync();
    }
}

/*
 * Runs the full service joined to StandInServer and reads the QR codes the service shows on the
 * logon-screen pipe. With the server reachable, the code is kind 2 and carries the workstation id,
 * machine name, server URL, hub connection id and routing id. A phone that sends
 * UnlockWithPasswordSharedMessage to that connection unlocks through the logon screen. After the
 * server is disposed, a new logon screen gets the kind 1 Bluetooth code; with the radio switched
 * off it gets kind 0 with empty fields.
 */
using System.Text.Json;
using BlePhone;
using CredentialProvider;
using ManagementServer;
using Meta.Lib.Modules.PubSub;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using SolriRio.Common.Utils.WorkstationHelper;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.SharedMessages.Logon;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class CredentialProviderQrServiceTests
{
    [Fact]
    public async Task The_logon_screen_shows_the_server_QR_code_a_phone_unlocks_it_with_else_the_bluetooth_one_else_none()
    {
        var server = await StandInServer.StartAsync();
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, data);
        workstation.Lock(workstation.Logon("ann", "corp", UnlockAccountType.Domain));
        using var host = builder.Build();
        // Joined to the server before the host starts, so the first logon screen already sees a
        // server connection.
        StandIns.Join(host, workstation, server.Address.ToString());
        var routingIds = new List<string>();
        // Each logon-screen connection adds its routing id. The list is locked because the bus
        // handler may run on another thread.
        host.Services.GetRequiredService<IMetaPubSub>().Subscribe<CredentialProvider_ConnectedMessage>(m => { lock (routingIds) routingIds.Add(m.ClientId); return Task.CompletedTask; });
        await host.StartAsync();
        try
        {
            await using (var logonScreen = await ConnectLogonScreen())
            {
                var qr = QrCode(logonScreen.Next(ShownQrCode.Code, 60000), "2");
                // The workstation id is kept in the data folder's workstation-id file and is
                // trimmed before it is compared.
                string workstationId = File.ReadAllText(Path.Combine(data, "workstation-id")).Trim();
                Assert.Equal(("u", workstationId, Environment.MachineName, server.Address.ToString().TrimEnd('/')), (qr["action"], qr["wid"], qr["name"], qr["url"]));
                Assert.Equal(server.ConnectionOf(workstationId), qr["connectionId"]);
                // Single, because only one logon screen has connected so far.
                Assert.Equal(routingIds.Single(), qr["routingId"]);

                // A phone that scanned it unlocks this logon screen through the server's hub; a wrong password is refused.
                Assert.True(await PhoneUnlock(server, qr, "secret"));
                Assert.Equal(["ann", "secret", ""], logonScreen.Next(CredentialProviderClient.Logon).Fields);
                Assert.False(await PhoneUnlock(server, qr, "wrong"));
            }

            // No server: the Bluetooth QR code; then no Bluetooth either: none.
            await server.DisposeAsync();
            // A second logon screen gets a new routing id, the last one recorded.
            await using var next = await ConnectLogonScreen();
            var ble = QrCode(next.Next(ShownQrCode.Code, 60000), "1");
            Assert.Equal(("ble-u", routingIds.Last()), (ble["action"], ble["routingId"]));
            ((PoweredRadioMonitor)host.Services.GetRequiredService<IBluetoothRadioMonitor>()).SetPoweredOn(false);
            Assert.Equal(["0", "", ""], next.Next(ShownQrCode.Code, 60000).Fields);
        }
        finally
        {
            // The server is disposed here too, so it is released even when an assertion fails
            // before the earlier dispose.
            await host.StopAsync();
            await server.DisposeAsync();
        }
    }

    private static async Task<CredentialProviderClient> ConnectLogonScreen()
    {
        var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { ["ann"] = "secret" });
        await logonScreen.ConnectAsync(30000);
        return logonScreen;
    }

    private static Dictionary<string, string> QrCode(ProviderCommand shown, string kind)
    {
        Assert.Equal(kind, shown.Fields[0]);
        string url = ShownQrCode.Decode(shown.Fields[2])!;
        Assert.StartsWith("valvavan://authenticator/?", url);
        return QueryHelpers.ParseQuery(new Uri(url).Query).ToDictionary(p => p.Key, p => p.Value.ToString());
    }

    private static async Task<bool> PhoneUnlock(StandInServer server, Dictionary<string, string> qr, string password)
    {
        // The phone id is built from the password, so the two calls' replies are told apart by
        // recipient. The request id is a fresh GUID that the reply must echo.
        string phone = "phone-" + password, request = Guid.NewGuid().ToString();
        var unlock = new UnlockWithPasswordSharedMessage(phone, request, qr["routingId"], "ann", password);
        await server.SendToConnectionAsync(qr["connectionId"], new TransferData(phone, JsonSerializer.Serialize(unlock), typeof(UnlockWithPasswordSharedMessage).FullName!));
        var answer = await server.NextMessageToAsync(phone, TimeSpan.FromSeconds(30));
        var result = JsonSerializer.Deserialize<UnlockResultSharedMessage>(answer.SerializedData)!;
        Assert.Equal(request, result.UnlockRequestId);
        return result.Success;
    }
}

using System.Diagnostics;
using BlePhone;
using CredentialProvider;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using SolriRio.Common.Utils.WorkstationHelper;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class BlePhoneServiceTests
{
    [Fact]
    public async Task A_phone_unlocks_the_workstation_over_bluetooth_through_the_logon_screen()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        workstation.Lock(workstation.Logon("ann", "corp", UnlockAccountType.Domain));
        using var host = builder.Build();
        await host.StartAsync();

        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { ["ann"] = "secret" });
        await logonScreen.ConnectAsync();
        var connection = host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>();
        await Until(() => connection.IsCredentialProviderConnected);

        var phones = host.Services.GetRequiredService<PhoneBleManager>();
        phones.Connect("phone-1");
        phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "secret");
        Assert.Equal(new[] { "ann", "secret", "" }, logonScreen.Next(CredentialProviderClient.Logon).Fields);

        // The phone is told the unlock worked: its own command code back, with no error code.
        var answer = await Until(() => phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == 1));
        Assert.Empty(answer.Payload);

        phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "wrong");
        var refused = await Until(() => phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == 1));
        Assert.Equal(1u, BitConverter.ToUInt32(refused.Payload));   // BleCommandErrorCodes.PCUnlockFailure
        await host.StopAsync();
    }

    private static async Task<T> Until<T>(Func<T?> probe)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            if (probe() is { } value && value is not false) return value;
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
            await Task.Delay(50);
        }
    }
}

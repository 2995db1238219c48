using CredentialProvider;
using HwVaultSim;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using SolriRio.Common.Localize;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class HwVaultCredentialTests
{
    /// <summary>The service with its stand-ins; no dongle on the bus, so the vault is reached over the (simulated) Windows Bluetooth transport.</summary>
    private static IHost Build()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        return host;
    }

    [Fact]
    public async Task A_new_PIN_past_the_length_limit_is_refused_at_the_logon_screen_with_the_PIN_rule_and_one_at_the_limit_is_set()
    {
        const int GetConfirmedPin = 10, Error = 2;
        using var host = Build();
        await host.StartAsync();
        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string>());
        await logonScreen.ConnectAsync();
        var manager = host.Services.GetRequiredService<IHwVaultManager>();
        IHwVaultDevice? device = null;
        Assert.True(await Wait.Until(() => (device = manager.ConnectedVaultIds.Select(manager.TryGetConnectedDevice).FirstOrDefault()) is not null));
        await device!.WaitInitializationAsync(CancellationToken.None);

        var authorizing = host.Services.GetRequiredService<IUserAuthorizationProcessor>().AuthorizeUserAsync(device, device.Id, CancellationToken.None);
        Assert.Equal(device.Id, logonScreen.Next(GetConfirmedPin).Fields[0]);
        await logonScreen.SendAsync(CredentialProviderClient.CheckPin, device.Id, new string('7', Hk5CredentialLimits.MaxPinLength + 1), "");
        string error;
        do error = logonScreen.Next(Error).Fields[0];
        while (error.Length == 0);
        Assert.Equal(TranslationSource.Instance["HwVault.Pin.NewPinMessage"], error);

        logonScreen.Next(GetConfirmedPin);
        await logonScreen.SendAsync(CredentialProviderClient.CheckPin, device.Id, new string('7', Hk5CredentialLimits.MaxPinLength), "");
        await authorizing.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(AuthState.Authenticated, device.CurrentAuth.Auth);
        await host.StopAsync();
    }
}

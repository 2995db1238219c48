using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.Settings;
using SolriRio.ViewModels;
using Valvavan.VscManagement;

namespace Security.Tests.App;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so this service host never runs
/// alongside the other hosts in "service pipe".
/// </summary>
[Collection("service pipe")]
public class MobileAuthenticatorPageTests
{
    [Fact]
    public async Task The_page_lists_this_users_provisioned_phone_and_disabling_it_removes_the_pair_and_its_smart_card()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        // A unique folder per run, so no pair, card or offline data from another run is visible.
        var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        StandIns.Add(builder, data);
        using var host = builder.Build();
        await host.StartAsync();

        // A phone provisioned earlier for this user: its pair, its virtual smart card and the folder of its offline logon data.
        Directory.CreateDirectory(Path.Combine(data, "OfflineAuth"));
        var cards = host.Services.GetRequiredService<IVscManager>();
        // The card comes from the service's own manager, so its VscInstanceId is the one the
        // disable step must remove.
        var card = await cards.CreateSmartcard("SolriRio VSC", new byte[24], new byte[8]);
        var pairs = host.Services.GetRequiredService<ISettingsManager<PasswordlessAuthSettings>>();
        var settings = pairs.Settings;
        settings.PasswordlessAuthPairSettings =
        [
            new PasswordlessAuthPairSettings
            {
                // User and domain are taken from the running account, so the page, which shows
                // this user's phones, can match the pair.
                Id = "pair-1", VscName = card.VscName, VscInstanceId = card.VscInstanceId, MobileDeviceName = "Ann's phone",
                MobileDeviceId = "phone-1", UserName = Environment.UserName, DomainName = Environment.UserDomainName,
                CspName = "Microsoft Smart Card Key Storage Provider", OfflineId = 'A',
            },
        ];
        pairs.SaveSettings(settings);

        using var client = DesktopHost.Build();
        var page = client.Services.GetRequiredService<MobileAuthenticatorViewModel>();
        await SolriRio.App.StartServicesAsync(client.Services);

        // Polls until the client has connected and the page has loaded exactly one authenticator.
        Assert.True(await Wait.Until(() => page.Service.IsServiceConnected && page.ConfirmedAuthenticators.Count == 1));
        var phone = page.ConfirmedAuthenticators[0];
        Assert.Equal("Ann's phone", phone.DeviceName);
        // With a single phone, that phone is also the last item.
        Assert.True(phone.IsLastItem);
        Assert.False(page.IsConfirmedAuthenticatorsEmpty);

        await phone.DisableCommand.ExecuteAsync(null);
        Assert.True(await Wait.Until(() => page.IsConfirmedAuthenticatorsEmpty));
        Assert.Empty(pairs.Settings.PasswordlessAuthPairSettings);
        // The card is matched by instance id against the manager's current list.
        Assert.DoesNotContain(cards.GetVscList(), c => c.DeviceId == card.VscInstanceId);

        await host.StopAsync();
    }
}

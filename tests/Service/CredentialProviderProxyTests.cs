/*
 * Starts CredentialProviderProxy on a private pipe and talks to it through
 * CredentialProviderClient, which plays the logon screen. Requests from the proxy are checked on
 * the client side: a password logon, a PIN prompt and a certificate logon. The client's answers
 * come back as a PinReceived event or as a bus message. Closing the client while a logon waits
 * must settle that logon as disconnected.
 */
using System.Text;
using CredentialProvider;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;

namespace Security.Tests.Service;

public class CredentialProviderProxyTests
{
    [Fact]
    public async Task The_logon_screen_pipe_carries_logons_prompts_and_answers_both_ways()
    {
        string pipe = "test-cp-" + Guid.NewGuid().ToString("N");
        var bus = new MetaPubSub();
        var connected = new TaskCompletionSource<string>();
        var linkPressed = new TaskCompletionSource();
        bus.Subscribe<CredentialProvider_ConnectedMessage>(m => { connected.TrySetResult(m.ClientId); return Task.CompletedTask; });
        bus.Subscribe<CredentialProvider_CommandLinkPressedMessage>(_ => { linkPressed.TrySetResult(); return Task.CompletedTask; });
        var proxy = new CredentialProviderProxy(bus, NullLogger<CredentialProviderProxy>.Instance, _ => new FramedPipeServer(pipe));
        var pins = new TaskCompletionSource<PinEventArgs>();
        proxy.PinReceived += (_, e) => pins.TrySetResult(e);
        // Started only after the bus and event subscriptions, so the first connected message is
        // seen.
        proxy.Start();

        await using var provider = new CredentialProviderClient(pipe, new Dictionary<string, string> { ["ann"] = "secret" });
        await provider.ConnectAsync();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(proxy.IsConnected);

        // A password logon is answered by the logon screen's verdict.
        Assert.Equal(LogonResultWait.Accepted, await proxy.SendLogonRequest("ann", "secret", ""));
        Assert.Equal(new[] { "ann", "secret", "" }, provider.Next(CredentialProviderClient.Logon).Fields);
        // Refused, because the client's dictionary pairs ann only with secret.
        Assert.Equal(LogonResultWait.Refused, await proxy.SendLogonRequest("ann", "wrong", ""));

        // Prompts go out as their commands, answers come back as events.
        await proxy.ShowPinUi("vault-1", askOldPin: true);
        // The command read with code 11 carries only the device id.
        Assert.Equal(new[] { "vault-1" }, provider.Next(11).Fields);
        await provider.SendAsync(CredentialProviderClient.CheckPin, "vault-1", "1234", "0000");
        var pin = await pins.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Pin and old pin arrive as UTF-8 bytes and are turned back into text to compare.
        Assert.Equal(("vault-1", "1234", "0000"), (pin.DeviceId, Encoding.UTF8.GetString(pin.Pin!), Encoding.UTF8.GetString(pin.OldPin!)));
        await provider.SendAsync(CredentialProviderClient.CommandLinkPressed);
        await linkPressed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // A logon still waiting when the provider leaves ends as disconnected.
        var certLogon = proxy.SendCertLogonRequest("ann", "corp", "123456", "card", "reader", "csp", null!);
        // Field 1 holds the second argument, corp.
        Assert.Equal("corp", provider.Next(CredentialProviderClient.CertLogon).Fields[1]);
        await provider.DisposeAsync();
        // Closing the client ends the pending logon as Disconnected, and the proxy no longer
        // counts as connected.
        Assert.Equal(LogonResultWait.Disconnected, await certLogon.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(proxy.IsConnected);
        proxy.Stop();
    }
}

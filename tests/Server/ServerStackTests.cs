/*
 * Runs the service's server-connection stack end to end against StandInServer, and checks its
 * failure paths with a hub whose state a test sets by hand. ServerRig builds the parts in the
 * service's order: address provider, web API client, token provider, credential provider proxy,
 * message handler, SignalR connection, sender and ServerCommunicationModule. All of them share one
 * MetaPubSub bus. Tests drive the module only by publishing messages such as
 * ConnectToServerMessage and ChangeServerAddressMessage, then check the reply or what
 * StandInServer receives. Each rig gets its own workstation id, settings file and pipe name, so
 * rigs share no state.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CredentialProvider;
using ManagementServer;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using ServiceLibrary.Implementation.Modules.RemoteAuth;
using ServiceLibrary.Implementation.Modules.Server;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using ServiceLibrary.Implementation.Utils;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.Server.Messages;
using SolriRio.Common.Workstation;
using Valvavan.SharedMessages.Logon;
using Workstation;

namespace Security.Tests.Server;

/// <summary>The service's server stack, wired as the service wires it, against the stand-in server on a free loopback port.</summary>
internal sealed class ServerRig : IAsyncDisposable
{
    /// <summary>
    /// Hands out the fixed id it was built with. Each rig passes a fresh GUID, which is also the
    /// key the tests use to find the workstation's hub connection on the server.
    /// </summary>
    private sealed class Ids(string id) : IWorkstationIdProvider { public string LoadWorkstationId() => id; }

    // The certificate seam: the Windows provider keeps it in LocalMachine\My, which is read-only here.
    private sealed class Certificate : IAuthCertificateProvider
    {
        /// <summary>
        /// The certificate is made once per instance and the same object is returned on every call,
        /// so repeated token requests present one certificate.
        /// </summary>
        private readonly X509Certificate2 _cert = X509CertificateLoader.LoadPkcs12(CertificateUtils.CreateCertificate("pw", "CN=SolriRio App Certificate"), "pw");
        public X509Certificate2 GetAuthenticationCertificate() => _cert;
    }

    /// <summary>
    /// Fields left as null! are set by StartAsync; a ServerRig made any other way has them null.
    /// </summary>
    public StandInServer Server = null!;
    public readonly MetaPubSub Bus = new();
    public readonly string WorkstationId = Guid.NewGuid().ToString();
    public readonly SimulatedWorkstation Workstation = new();
    /// <summary>
    /// A new file name under the temp folder, so a server address saved by another rig never
    /// carries over.
    /// </summary>
    public readonly FileServerAddressSetting Setting = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
    public ServerAddressProvider Address = null!;
    public WebApiClient Api = null!;
    public AuthTokenProvider Tokens = null!;
    public CredentialProviderProxy Proxy = null!;
    public SignalRConnection Connection = null!;
    /// <summary>
    /// A pipe name unique to this rig, so it cannot clash with another rig or with
    /// CredentialProviderProxy.PipeName, which the host tests use.
    /// </summary>
    public string Pipe = "test-cp-" + Guid.NewGuid().ToString("N");

    public static async Task<ServerRig> StartAsync(Action<StandInServer>? configure = null)
    {
        var rig = new ServerRig { Server = await StandInServer.StartAsync() };
        // The callback runs after the server starts but before any client object exists, so
        // settings such as RequireApproval are in force for the first connect.
        configure?.Invoke(rig.Server);
        rig.Address = new ServerAddressProvider(rig.Setting, NullLogger<ServerAddressProvider>.Instance);
        // The server's address goes through ServerAddress.Format first. As the theory at the end
        // shows, that keeps the scheme and port, drops the path and adds a trailing slash.
        rig.Address.Update(ServerAddress.Format(rig.Server.Address.ToString()));
        rig.Api = new WebApiClient(rig.Address);
        rig.Tokens = new AuthTokenProvider(rig.Api, new Certificate(),
            new WorkstationInfoProvider(new Ids(rig.WorkstationId), NullLogger<WorkstationInfoProvider>.Instance), NullLogger<AuthTokenProvider>.Instance);
        // The factory ignores its argument and opens a FramedPipeServer on the rig's own pipe,
        // which CredentialProviderClient joins by the same name.
        rig.Proxy = new CredentialProviderProxy(rig.Bus, NullLogger<CredentialProviderProxy>.Instance, _ => new FramedPipeServer(rig.Pipe));
        var handler = new ServerMessagesHandler(rig.Bus, rig.Proxy, NullLogger<ServerMessagesHandler>.Instance);
        rig.Connection = new SignalRConnection(rig.Tokens, handler, NullLogger<SignalRConnection>.Instance);
        var sender = new MessagesSender(rig.Connection, rig.Bus, NullLogger<MessagesSender>.Instance);
        // The module is not kept in a variable; tests reach it only through messages on Bus.
        _ = new ServerCommunicationModule(rig.Connection, rig.Workstation, rig.Bus, rig.Api, rig.Proxy, sender, handler, rig.Address,
            rig.Setting, new ServerHostReadinessProbe(rig.Address, NullLogger<ServerHostReadinessProbe>.Instance), NullLogger<ServerCommunicationModule>.Instance);
        return rig;
    }

    /// <summary>
    /// Publishes a connect request and waits up to 20000 ms for the reply; a null Failure in the
    /// reply means the connect worked.
    /// </summary>
    public async Task<ConnectToServerMessageReply> ConnectAsync() =>
        await Bus.Process<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 20000);

    public async ValueTask DisposeAsync()
    {
        // Tokens are revoked and the connection stopped before the server is disposed, so the
        // client closes its side while the server still listens.
        Tokens.Revoke();
        await Connection.Stop();
        await Server.DisposeAsync();
    }
}

public class ServerStackTests
{
    [Fact]
    public async Task A_phone_unlock_request_reaches_the_logon_screen_and_its_result_goes_back_to_the_phone()
    {
        await using var rig = await ServerRig.StartAsync();
        var cpConnected = new TaskCompletionSource<string>();
        // Subscribed before Proxy.Start, so the connected message for the logon screen cannot be
        // missed.
        rig.Bus.Subscribe<CredentialProvider_ConnectedMessage>(m => { cpConnected.TrySetResult(m.ClientId); return Task.CompletedTask; });
        // Built to wire the proxy, bus and workstation through MobileLogonCurtainLifter, and not
        // kept.
        _ = new RemoteAuthModule(rig.Proxy, new MobileLogonCurtainLifter(new MetaPubSubScreenActivator(rig.Bus, NullLogger<MetaPubSubScreenActivator>.Instance),
            rig.Workstation, NullLogger<MobileLogonCurtainLifter>.Instance), rig.Bus, NullLogger<RemoteAuthModule>.Instance);
        rig.Proxy.Start();
        await using var logonScreen = new CredentialProviderClient(rig.Pipe, new Dictionary<string, string> { ["ann"] = "secret" });
        await logonScreen.ConnectAsync();
        // The ClientId from the connected message is the routing id a phone's request must carry
        // to reach this logon screen.
        string routingId = await cpConnected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Null((await rig.ConnectAsync()).Failure);
        // The hub may see the connection a moment after the client does.
        for (int i = 0; i < 300 && rig.Server.ConnectionOf(rig.WorkstationId) is null; i++) await Task.Delay(20);

        // The arguments in order are phone id, request id, routing id, user name and password. The
        // hub wait above polls at most 300 times at 20 ms, about 6 s.
        var request = new UnlockWithPasswordSharedMessage("phone-1", "unlock-7", routingId, "ann", "secret");
        // The request travels as JSON inside TransferData, with its full type name as the data
        // type; the answer below is checked by the same kind of name.
        await rig.Server.SendToWorkstationAsync(rig.WorkstationId,
            new TransferData("phone-1", JsonSerializer.Serialize(request), typeof(UnlockWithPasswordSharedMessage).FullName!));

        // The logon screen gets user, password and an empty third field; its dictionary pairs ann
        // with this password.
        Assert.Equal(["ann", "secret", ""], logonScreen.Next(CredentialProviderClient.Logon).Fields);
        // The result comes back addressed to the sending phone id, and it echoes the request id
        // unlock-7.
        var answer = await rig.Server.NextMessageToAsync("phone-1", TimeSpan.FromSeconds(30));
        Assert.Equal(typeof(UnlockResultSharedMessage).FullName, answer.DataType);
        Assert.Equal(new UnlockResultSharedMessage("unlock-7", true), JsonSerializer.Deserialize<UnlockResultSharedMessage>(answer.SerializedData));
        // Disposing the rig does not stop the proxy, so it is stopped here.
        rig.Proxy.Stop();
    }
}

public class ServerFailureTests
{
    /// <summary>
    /// An ISignalRConnection that connects at once, reports connection id c1 and sends nothing.
    /// Raise sets State and fires HubConnectionStateChanged, so a test can make states change on
    /// demand.
    /// </summary>
    private sealed class HubStandIn : ISignalRConnection
    {
        public event EventHandler<EventArgs>? HubConnectionStateChanged;
        /// <summary>
        /// The accessors are empty, so handlers added to SignalRActivity are dropped and never
        /// called.
        /// </summary>
        public event EventHandler<EventArgs>? SignalRActivity { add { } remove { } }
        public ConnectionState State { get; set; }
        public string? GetConnectionId() => "c1";
        public Task StartAsync(string address) { State = ConnectionState.Connected; return Task.CompletedTask; }
        public Task Stop() => Task.CompletedTask;
        public Task SendMessage(string recipientId, TransferDataObject msg) => Task.CompletedTask;
        public void Raise(ConnectionState state) { State = state; HubConnectionStateChanged?.Invoke(this, EventArgs.Empty); }
    }

    [Fact]
    public async Task A_workstation_waiting_for_approval_is_told_so()
    {
        // With RequireApproval set, the connect must end with NotApproved rather than with
        // success.
        await using var rig = await ServerRig.StartAsync(s => s.RequireApproval = true);
        Assert.Equal(ServerFailure.NotApproved, (await rig.ConnectAsync()).Failure);
    }

    [Fact]
    public async Task A_refused_token_is_answered_at_once_without_retrying()
    {
        // A token lifetime of minus one minute is set on StandInServer; the test expects the
        // refusal that follows to end the connect as NotAuthorized.
        await using var rig = await ServerRig.StartAsync(s => s.TokenLifetime = TimeSpan.FromMinutes(-1));
        var started = DateTime.UtcNow;
        Assert.Equal(ServerFailure.NotAuthorized, (await rig.ConnectAsync()).Failure);
        // An answer in under 3 s, well below the 20000 ms reply timeout, shows that the refusal
        // was not retried.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task Each_automatic_reconnect_is_announced_once()
    {
        var bus = new MetaPubSub();
        var hub = new HubStandIn();
        // A fresh settings file, so no address saved by another test is read back.
        var setting = new FileServerAddressSetting(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var address = new ServerAddressProvider(setting, NullLogger<ServerAddressProvider>.Instance);
        // A literal loopback IP, which needs no name lookup, unlike the address in the next test.
        address.Update("http://127.0.0.1:1/");
        var proxy = new CredentialProviderProxy(bus, NullLogger<CredentialProviderProxy>.Instance);
        _ = new ServerCommunicationModule(hub, new SimulatedWorkstation(), bus, new WebApiClient(address), proxy, null!,
            null!, address, setting, new ServerHostReadinessProbe(address, NullLogger<ServerHostReadinessProbe>.Instance), NullLogger<ServerCommunicationModule>.Instance);
        int announced = 0;
        // Interlocked, because bus handlers may run on threads other than the test's.
        bus.Subscribe<AutoReconnectedToServerMessage>(_ => { Interlocked.Increment(ref announced); return Task.CompletedTask; });
        // The first connect succeeds through HubStandIn. The count of two below means this connect
        // is not itself announced as a reconnect.
        await bus.Process<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 20000);

        // Two Connected states in a row are each counted, so repeats are not merged into one
        // announcement.
        hub.Raise(ConnectionState.Connected);
        hub.Raise(ConnectionState.Connected);
        // Publishing is asynchronous, so the handlers get 200 ms to run before the count is
        // checked.
        await Task.Delay(200);
        Assert.Equal(2, announced);
    }

    [Fact]
    public async Task A_connect_waits_while_the_server_host_does_not_resolve_and_goes_on_once_it_does()
    {
        var bus = new MetaPubSub();
        var setting = new FileServerAddressSetting(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var address = new ServerAddressProvider(setting, NullLogger<ServerAddressProvider>.Instance);
        // Names under .invalid never resolve, so the readiness probe keeps the connect waiting.
        address.Update("http://unresolvable.invalid/");
        var proxy = new CredentialProviderProxy(bus, NullLogger<CredentialProviderProxy>.Instance);
        _ = new ServerCommunicationModule(new HubStandIn(), new SimulatedWorkstation(), bus, new WebApiClient(address), proxy, null!,
            null!, address, setting, new ServerHostReadinessProbe(address, NullLogger<ServerHostReadinessProbe>.Instance), NullLogger<ServerCommunicationModule>.Instance);
        // Not awaited: the request stays pending while the host does not resolve.
        var connect = bus.Process<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), 20000);
        await Task.Delay(1000);
        // Still pending after 1 s, which shows the connect waits instead of failing.
        Assert.False(connect.IsCompleted);

        // While the connect waits, the address is changed to one that resolves; the next try finds it.
        var changed = await bus.Process<ChangeServerAddressMessage, ChangeServerAddressMessageReply>(new ChangeServerAddressMessage("http://127.0.0.1:1/"), 20000);
        // The change is accepted while the first connect is still waiting.
        Assert.Null(changed.Failure);
        // c1 is HubStandIn's connection id, so the waiting connect finished through the hub once
        // the new address resolved.
        Assert.Equal("c1", (await connect).ServerConnectionId);
    }

    /// <summary>
    /// A path is dropped and an explicit port kept. Surrounding spaces are trimmed, and a bare host
    /// gets https and a trailing slash.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5080/path", "http://127.0.0.1:5080/")]
    [InlineData(" server.example ", "https://server.example/")]
    public void A_server_address_keeps_its_scheme_and_port(string typed, string saved) => Assert.Equal(saved, ServerAddress.Format(typed));
}

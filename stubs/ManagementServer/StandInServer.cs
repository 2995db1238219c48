// Stands in for: the management server (REST + SignalR hub) that 002's WebApiClient and SignalRConnection
// talk to, on 127.0.0.1. It keeps its state: registered workstations with their certificates, issued
// challenges (each good for one token, checked against the RSA signature), the tokens it signed (HS256,
// with an expiry), audit events by id, vault tasks, owners (a vault with none has its status refused as
// not assigned) and firmware, and the phones' mailboxes.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ManagementServer;

public sealed record TransferData(string SenderId, string SerializedData, string DataType);

public sealed record VaultTask(string Id, string Type, string? Data);

public sealed class StandInServer : IAsyncDisposable
{
    public const string HubPath = "/hubs/workstation";
    private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, (X509Certificate2 Cert, bool Approved)> _workstations = new();
    private readonly ConcurrentDictionary<string, byte> _challenges = new();
    private readonly ConcurrentDictionary<string, string> _connections = new();
    private readonly ConcurrentDictionary<string, Channel<TransferData>> _mailboxes = new();
    private readonly ConcurrentDictionary<string, List<VaultTask>> _tasks = new();
    private readonly ConcurrentDictionary<string, (string Name, string Email)> _owners = new();
    private readonly List<(string Model, string Id, string Version, string Variant, string Stage, byte[] Image)> _firmware = [];
    private readonly X509Certificate2 _issuer = new CertificateRequest("CN=Stand-in device issuing CA", RSA.Create(2048), HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    private WebApplication _app = null!;

    public Uri Address { get; private set; } = null!;
    public bool RequireApproval { get; set; }
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public Version RequiredVersion { get; set; } = new(0, 0);
    public Version RecommendedVersion { get; set; } = new(0, 0);
    public ConcurrentDictionary<string, JsonElement> Events { get; } = new();

    public static async Task<StandInServer> StartAsync(int port = 0)
    {
        var server = new StandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(server);
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.Address = new Uri(server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
        return server;
    }

    public void Approve(string workstationId) => _workstations.AddOrUpdate(workstationId, _ => throw new KeyNotFoundException(workstationId), (_, w) => (w.Cert, true));
    public bool IsRegistered(string workstationId) => _workstations.ContainsKey(workstationId);
    public string? ConnectionOf(string workstationId) => _connections.GetValueOrDefault(workstationId);
    public bool IsConnection(string connectionId) => _connections.Values.Contains(connectionId);
    /// <summary>Per vault: the last status report, and the receipts of the binds it completed.</summary>
    public ConcurrentDictionary<string, string> VaultStatus { get; } = new();
    public ConcurrentDictionary<string, string> BindReceipts { get; } = new();

    public string QueueVaultTask(string serial, string type, string? data)
    {
        var task = new VaultTask(Guid.NewGuid().ToString("N"), type, data);
        lock (_tasks) _tasks.GetOrAdd(serial, _ => []).Add(task);
        return task.Id;
    }

    public void AssignVault(string serial, string userName, string email) => _owners[serial] = (userName, email);

    /// <summary>Publishes an image; its id is the first bytes of its SHA-256.</summary>
    public string AddFirmware(string model, string version, string variant, string stage, byte[] image)
    {
        string id = Convert.ToHexString(SHA256.HashData(image))[..16].ToLowerInvariant();
        lock (_firmware) _firmware.Add((model, id, version, variant, stage, image));
        return id;
    }

    /// <summary>What a phone sends the workstation through the hub.</summary>
    public Task SendToWorkstationAsync(string workstationId, TransferData data) =>
        SendToConnectionAsync(ConnectionOf(workstationId) ?? throw new InvalidOperationException($"{workstationId} is not connected"), data);

    /// <summary>What a phone sends a workstation's hub connection, by its id (as a QR code tells it).</summary>
    public async Task SendToConnectionAsync(string connectionId, TransferData data)
    {
        if (!IsConnection(connectionId)) throw new InvalidOperationException($"No workstation has connection {connectionId}");
        await _app.Services.GetRequiredService<IHubContext<WorkstationHub>>().Clients.Client(connectionId).SendAsync("ReceiveMessage", data);
    }

    /// <summary>The next message the hub relayed to a recipient that is not a workstation (a phone).</summary>
    public async Task<TransferData> NextMessageToAsync(string recipientId, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        return await Mailbox(recipientId).Reader.ReadAsync(cts.Token);
    }

    internal Channel<TransferData> Mailbox(string recipientId) => _mailboxes.GetOrAdd(recipientId, _ => Channel.CreateUnbounded<TransferData>());

    internal void Connected(string workstationId, string connectionId) => _connections[workstationId] = connectionId;
    internal void Disconnected(string workstationId, string connectionId) => _connections.TryRemove(new(workstationId, connectionId));

    private void Map(WebApplication app)
    {
        // The hub takes the token as the SignalR client sends it: header, or query for WebSockets.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments(HubPath))
            {
                string? token = BearerOf(context) ?? context.Request.Query["access_token"];
                if (WorkstationOf(token) is not { } id)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, id)], "Bearer"));
            }
            await next();
        });
        app.MapHub<WorkstationHub>(HubPath);

        app.MapPost("/api/workstations/signup", (JsonElement body) =>
        {
            string id = body.GetProperty("id").GetString() ?? "";
            var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body.GetProperty("certificate").GetString() ?? ""));
            if (id.Length == 0) return Error(400, "request_invalid", "The sign-up names no workstation.");
            _workstations.AddOrUpdate(id, _ => (cert, !RequireApproval), (_, w) => (cert, w.Approved));
            return Results.Ok();
        });
        app.MapGet("/api/workstations/challenge", () =>
        {
            string challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            _challenges[challenge] = 0;
            return Results.Text(challenge);
        });
        app.MapPost("/api/workstations/token", (JsonElement body) =>
        {
            string id = body.GetProperty("id").GetString() ?? "";
            string challenge = body.GetProperty("challenge").GetString() ?? "";
            if (!_workstations.TryGetValue(id, out var ws)) return Error(404, "workstation_not_found", $"Workstation {id} is not registered.");
            if (!_challenges.TryRemove(challenge, out _)) return Error(400, "credentials_invalid", "Unknown or used challenge.");
            using var rsa = ws.Cert.GetRSAPublicKey()!;
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(body.GetProperty("signature").GetString() ?? ""),
                                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Error(400, "credentials_invalid", "The signature does not match the registered certificate.");
            if (!ws.Approved) return Error(403, "workstation_not_approved", $"Workstation {id} is waiting for approval.");
            return Results.Text(IssueToken(id));
        });
        app.MapGet("/api/version-compatibility", (string version) =>
        {
            var v = Version.Parse(version);
            return Results.Json(new { status = v < RequiredVersion ? "required_update" : v < RecommendedVersion ? "recommended_update" : "ok" });
        });
        app.MapPost("/api/workstation-events", (HttpContext context, JsonElement[] events) =>
        {
            if (WorkstationOf(BearerOf(context)) is null) return Results.Unauthorized();
            foreach (var e in events) Events[e.GetProperty("eventId").GetString()!] = e.Clone();
            return Results.Ok();
        });
        app.MapGet("/api/workstations/profile", (HttpContext context) => WorkstationOf(BearerOf(context)) is null ? Results.Unauthorized()
            : Results.Json(new { hardwareVault = new { }, valvavanAuthenticator = new { } }));
        app.MapGet("/api/firmware", (string model) =>
        {
            lock (_firmware) return Results.Json(_firmware.Where(f => f.Model == model).Reverse()
                .Select(f => new { id = f.Id, version = f.Version, variant = f.Variant, releaseStage = f.Stage }).ToList());
        });
        app.MapGet("/api/firmware/{id}", (string id) =>
        {
            lock (_firmware) return _firmware.FirstOrDefault(f => f.Id == id) is { Image: { } image } ? Results.Bytes(image) : Results.NotFound();
        });
        app.MapGet("/api/certificates/device-issuing", () => Results.Bytes(_issuer.Export(X509ContentType.Cert)));

        var vaults = app.MapGroup("/api/hardware-vaults/{serial}").AddEndpointFilter(async (context, next) =>
            WorkstationOf(BearerOf(context.HttpContext)) is null ? Results.Unauthorized() : await next(context));
        vaults.MapGet("/overview", (string serial) => _owners.TryGetValue(serial, out var o)
            ? Results.Json(new { isUserAssigned = true, userName = o.Name, userEmail = o.Email }) : Results.NotFound());
        vaults.MapGet("/tasks", (string serial) => { lock (_tasks) return Results.Json(_tasks.GetValueOrDefault(serial)?.ToList() ?? []); });
        vaults.MapDelete("/tasks/{taskId}", (string serial, string taskId) =>
        {
            lock (_tasks) return _tasks.GetValueOrDefault(serial)?.RemoveAll(t => t.Id == taskId) > 0 ? Results.Ok() : Error(404, "unknown", "No such task.");
        });
        // The grant names the vault, its epoch and the asking workstation, signed by the issuing CA's key.
        vaults.MapPost("/bind-grant", (HttpContext context, string serial, JsonElement body) =>
        {
            if (!_owners.ContainsKey(serial)) return Error(404, "hardwarevault_not_assigned", $"Vault {serial} is not assigned.");
            byte[] grant = JsonSerializer.SerializeToUtf8Bytes(new { serial, deviceEpoch = body.GetProperty("deviceEpoch").GetUInt32(), workstation = WorkstationOf(BearerOf(context)) });
            using var key = _issuer.GetRSAPrivateKey()!;
            byte[] signature = key.SignData(grant, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Text(Convert.ToBase64String([.. grant, .. signature]));
        });
        vaults.MapPost("/bind-receipt", (string serial, JsonElement body) => { BindReceipts[serial] = body.GetProperty("receipt").GetString()!; return Results.Ok(); });
        vaults.MapPost("/status", (string serial, JsonElement body) =>
        {
            if (!_owners.ContainsKey(serial)) return Error(404, "hardwarevault_not_assigned", $"Vault {serial} is not assigned.");
            VaultStatus[serial] = body.GetProperty("data").GetString()!;
            return Results.Ok();
        });
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { errorCode = code, errorMessage = message }, statusCode: status);

    private static string? BearerOf(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    private string IssueToken(string workstationId)
    {
        string header = B64(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        string payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = workstationId, exp = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds() }));
        return $"{header}.{payload}.{B64(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes($"{header}.{payload}")))}";
    }

    /// <summary>The workstation a token was issued to, when the signature holds and it has not expired.</summary>
    private string? WorkstationOf(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[2]),
                Encoding.ASCII.GetBytes(B64(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"))))))
            return null;
        using var payload = JsonDocument.Parse(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
        return payload.RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? payload.RootElement.GetProperty("sub").GetString() : null;
    }

    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Completes once the host is told to stop: SIGINT (Ctrl+C) or SIGTERM, as an ASP.NET Core host stops.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>The hub a workstation connects to; it relays a message to a workstation's connection or to a phone's mailbox.</summary>
internal sealed class WorkstationHub(StandInServer server) : Hub
{
    public override Task OnConnectedAsync()
    {
        server.Connected(Context.User!.Identity!.Name!, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        server.Disconnected(Context.User!.Identity!.Name!, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public async Task SendMessage(string recipientId, TransferData data)
    {
        if (server.IsConnection(recipientId))
            await Clients.Client(recipientId).SendAsync("ReceiveMessage", data);
        else
            await server.Mailbox(recipientId).Writer.WriteAsync(data);
    }
}

// Stands in for the logon screen's credential provider (a plug-in of the Windows logon UI, not part of
// this repository): a client of the service's credential-provider pipe that speaks its protocol. Each
// message is a 32-bit little-endian code and UTF-16LE text with fields split by '\n'. It keeps the
// commands it receives, answers a logon by checking the credentials against the accounts it was given,
// and lets a run send what a user does on the logon screen (a PIN, a password, a command-link press ...).
// Told the service's data folder, it answers a certificate logon by the PIN of the virtual smart card
// kept there (stubs/VirtualSmartCard).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using VirtualSmartCard;

namespace CredentialProvider;

public sealed record ProviderCommand(int Code, string[] Fields);

public sealed class CredentialProviderClient(string pipeName, IReadOnlyDictionary<string, string> accounts, string? dataFolder = null) : IAsyncDisposable
{
    public const int Logon = 1, CertLogon = 17;
    public const int LogonResolution = 101, CheckPin = 105, LogonResult = 106, CheckPassword = 108, CommandLinkPressed = 109, OfflineCode = 110, AccountSelected = 111;

    private readonly NamedPipeClientStream _pipe = new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Task? _reader;

    /// <summary>Every command the service sent, in order.</summary>
    public BlockingCollection<ProviderCommand> Received { get; } = new();

    public async Task ConnectAsync(int timeoutMs = 10000)
    {
        await _pipe.ConnectAsync(timeoutMs);
        _reader = Task.Run(ReadLoop);
    }

    public Task SendAsync(int eventCode, params string[] fields)
    {
        var text = Encoding.Unicode.GetBytes(string.Join('\n', fields));
        var message = new byte[4 + text.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, eventCode);
        text.CopyTo(message, 4);
        return Locked(() => Frames.WriteAsync(_pipe, message));
    }

    /// <summary>The next command with this code, within the time given.</summary>
    public ProviderCommand Next(int code, int timeoutMs = 30000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            var command = Received.Take(timeout.Token);
            if (command.Code == code) return command;
        }
    }

    private async Task ReadLoop()
    {
        while (await Frames.ReadAsync(_pipe) is { } message)
        {
            var command = new ProviderCommand(BinaryPrimitives.ReadInt32LittleEndian(message),
                Encoding.Unicode.GetString(message, 4, message.Length - 4).Split('\n'));
            Received.Add(command);
            // A logon: the logon screen tries the credentials and reports the result.
            if (command.Code == Logon)
                await SendAsync(LogonResult, accounts.TryGetValue(command.Fields[0], out var password) && password == command.Fields[1] ? "1" : "0");
            // A certificate logon (user, domain, PIN, card, reader, CSP): the card in the reader takes the PIN or not.
            else if (command.Code == CertLogon && dataFolder is not null)
                await SendAsync(LogonResult, new SimulatedVscManager(dataFolder).IsPin(command.Fields[3], command.Fields[4], command.Fields[2]) ? "1" : "0");
        }
    }

    private async Task Locked(Func<Task> write)
    {
        await _writeLock.WaitAsync();
        try { await write(); } finally { _writeLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync();
        if (_reader is not null) await _reader.ContinueWith(_ => { });
    }
}

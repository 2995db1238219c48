// Stands in for 002's InternalPipeServer on this machine, where message-mode pipes and pipe ACLs
// throw: one listening instance of the credential-provider pipe, in byte mode, each message framed
// by its 4-byte little-endian length. It hands whole messages on, as a message-mode read would.
using System.Buffers.Binary;
using System.IO.Pipes;
using ServiceLibrary.Implementation.NamedPipes;

namespace CredentialProvider;

public sealed class FramedPipeServer(string pipeName) : ICommunicationServer
{
    private readonly NamedPipeServerStream _pipe = new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public string ServerId { get; } = Guid.NewGuid().ToString();
    public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;
    public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;
    public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

    public void Run() => _ = Task.Run(async () =>
    {
        try
        {
            await _pipe.WaitForConnectionAsync();
        }
        catch (Exception)
        {
            return;
        }
        ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs { ClientId = ServerId });
        try
        {
            while (await Frames.ReadAsync(_pipe) is { } message)
                MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { Buffer = message, ReadBytes = message.Length, ClientId = ServerId });
        }
        catch (Exception)
        {
            // A broken pipe ends the connection like a closed one.
        }
        ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs { ClientId = ServerId });
    });

    public void Stop() => _pipe.Dispose();

    public async Task WriteAsync(byte[] buf)
    {
        if (!_pipe.IsConnected) return;
        await _writeLock.WaitAsync();
        try
        {
            await Frames.WriteAsync(_pipe, buf);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Write(byte[] buf) => WriteAsync(buf).GetAwaiter().GetResult();
}

/// <summary>Length-prefixed frames over a byte stream.</summary>
public static class Frames
{
    public static async Task WriteAsync(Stream stream, byte[] message)
    {
        var frame = new byte[4 + message.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, message.Length);
        message.CopyTo(frame, 4);
        await stream.WriteAsync(frame);
        await stream.FlushAsync();
    }

    /// <summary>The next message, or null at the end of the stream.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream)
    {
        var length = new byte[4];
        try
        {
            await stream.ReadExactlyAsync(length);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        var message = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await stream.ReadExactlyAsync(message);
        return message;
    }
}

// Stand-in for Meta.Lib's pipe transport: one connection of the pub/sub pipe, written from this product's
// callers. Frames are a 4-byte little-endian length and UTF-8 JSON; a message travels as its type's
// assembly-qualified name and its System.Text.Json text. Byte mode, so the same code runs on Linux and Windows.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using Meta.Lib.Exceptions;

namespace Meta.Lib.Modules.PubSubPipe
{
    internal sealed class PipeFrame
    {
        public const string Subscribe = "sub", Publish = "pub", Process = "proc", Ok = "ok", Failed = "error";
        public const string NoSubscribers = "NoSubscribers", TimedOut = "Timeout";

        public string Kind { get; set; } = "";
        public long Id { get; set; }
        public string? Type { get; set; }
        public string? ReplyType { get; set; }
        public string? Payload { get; set; }
        public int TimeoutMs { get; set; }
        public string? Error { get; set; }

        public static PipeFrame ForMessage(string kind, object message) => new()
        {
            Kind = kind,
            Type = message.GetType().AssemblyQualifiedName,
            Payload = JsonSerializer.Serialize(message, message.GetType()),
        };

        public object ReadMessage() => JsonSerializer.Deserialize(Payload ?? "null", ResolveType(Type))
            ?? throw new InvalidDataException("Empty message on the pipe.");

        public static Type ResolveType(string? name) => System.Type.GetType(name ?? "", throwOnError: true)!;

        public static PipeFrame Failure(Exception ex) => new()
        {
            Kind = Failed,
            Error = ex switch
            {
                NoSubscribersException => NoSubscribers,
                TimeoutException => TimedOut,
                _ => ex.GetType().Name,
            },
            Payload = ex.Message,
        };

        /// <summary>An error answer turned back into the exception the other side raised.</summary>
        public Exception ToException() => Error switch
        {
            NoSubscribers => new NoSubscribersException(Payload ?? ""),
            TimedOut => new TimeoutException(Payload),
            _ => new Exception($"{Error}: {Payload}"),
        };
    }

    internal sealed class PipeConnection
    {
        private readonly Stream _stream;
        private readonly Func<PipeFrame, Task<PipeFrame>> _onRequest;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<PipeFrame>> _pending = new();
        private long _nextId;

        public PipeConnection(Stream stream, Func<PipeFrame, Task<PipeFrame>> onRequest)
        {
            _stream = stream;
            _onRequest = onRequest;
            Completion = Task.Run(ReadLoop);
        }

        /// <summary>Completes when the other side is gone.</summary>
        public Task Completion { get; }

        /// <summary>Sends a request and returns the answer; an error answer is thrown as the exception it names.</summary>
        public async Task<PipeFrame> Request(PipeFrame frame, TimeSpan timeout)
        {
            frame.Id = Interlocked.Increment(ref _nextId);
            var answer = new TaskCompletionSource<PipeFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[frame.Id] = answer;
            try
            {
                if (Completion.IsCompleted)
                    throw new IOException("The pipe is closed.");
                await Write(frame);
                var result = await answer.Task.WaitAsync(timeout);
                return result.Kind == PipeFrame.Failed ? throw result.ToException() : result;
            }
            finally
            {
                _pending.TryRemove(frame.Id, out _);
            }
        }

        private async Task Write(PipeFrame frame)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(frame);
            byte[] length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, body.Length);
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(length);
                await _stream.WriteAsync(body);
                await _stream.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                byte[] length = new byte[4];
                while (true)
                {
                    await _stream.ReadExactlyAsync(length);
                    byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
                    await _stream.ReadExactlyAsync(body);
                    var frame = JsonSerializer.Deserialize<PipeFrame>(body)!;
                    if (frame.Kind is PipeFrame.Ok or PipeFrame.Failed)
                    {
                        if (_pending.TryGetValue(frame.Id, out var waiter))
                            waiter.TrySetResult(frame);
                    }
                    else
                    {
                        // Started here, in the order the frames came, as a pipe delivers them; from its first
                        // wait each request runs on its own, so a handler may itself call across the pipe.
                        _ = Answer(frame);
                    }
                }
            }
            catch (Exception)
            {
                // End of stream or a broken pipe: the connection is over.
            }
            finally
            {
                foreach (var waiter in _pending.Values)
                    waiter.TrySetException(new IOException("The pipe is closed."));
                _stream.Dispose();
            }
        }

        private async Task Answer(PipeFrame request)
        {
            PipeFrame answer;
            try
            {
                answer = await _onRequest(request);
            }
            catch (Exception ex)
            {
                answer = PipeFrame.Failure(ex is AggregateException { InnerExceptions.Count: 1 } one ? one.InnerException! : ex);
            }
            answer.Id = request.Id;
            try
            {
                await Write(answer);
            }
            catch (Exception)
            {
                // The other side left; its waiters fail on their own.
            }
        }

        public void Close() => _stream.Dispose();
    }
}

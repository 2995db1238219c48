// Stands in for: the management server the service talks to; runs it alone on 127.0.0.1.
// Usage: dotnet run --project stubs/ManagementServer -- [port]   (0 or nothing: a free port)
using ManagementServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
await using var server = await StandInServer.StartAsync(port);
Console.WriteLine($"Stand-in management server on {server.Address} (Ctrl+C stops it)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

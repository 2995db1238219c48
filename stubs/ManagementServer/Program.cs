// Stands in for: the management server the service talks to; runs it alone on 127.0.0.1.
// Usage: dotnet run --project stubs/ManagementServer -- [port] [<vault serial>=<owner name>,<owner email> ...]
// (port 0 or nothing: a free port; a vault assigned to nobody has its status refused as not assigned)
using ManagementServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
await using var server = await StandInServer.StartAsync(port);
foreach (var owner in args.Skip(1).Select(a => a.Split('=', ',')))
    server.AssignVault(owner[0], owner[1], owner[2]);
Console.WriteLine($"Stand-in management server on {server.Address} (Ctrl+C or SIGTERM stops it)");
await server.WaitForShutdownAsync();

// Stands in for: the management server the service talks to; runs it alone on 127.0.0.1.
// Usage: dotnet run --project stubs/ManagementServer -- [port] [<vault serial>=<owner name>,<owner email> ...]
// (port 0 or nothing: a free port; a vault assigned to nobody has its status refused as not assigned)
// A phone beside it: "unlock <QR code URL> <user> <password>" on standard input sends the unlock the
// logon screen's server QR code asks for (its connection and routing ids) and prints the answer.
using System.Text.Json;
using ManagementServer;
using Microsoft.AspNetCore.WebUtilities;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
await using var server = await StandInServer.StartAsync(port);
foreach (var owner in args.Skip(1).Select(a => a.Split('=', ',')))
    server.AssignVault(owner[0], owner[1], owner[2]);
Console.WriteLine($"Stand-in management server on {server.Address} (Ctrl+C or SIGTERM stops it)");
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is not ["unlock", var url, var user, var password])
        {
            Console.WriteLine("unlock <QR code URL> <user> <password>");
            continue;
        }
        try
        {
            var query = QueryHelpers.ParseQuery(new Uri(url).Query);
            string phone = "phone-" + Guid.NewGuid().ToString("N")[..8];
            string request = JsonSerializer.Serialize(new { SenderId = phone, UnlockRequestId = Guid.NewGuid().ToString(), RoutingId = query["routingId"].ToString(), Username = user, Password = password });
            await server.SendToConnectionAsync(query["connectionId"].ToString(), new TransferData(phone, request, "Valvavan.SharedMessages.Logon.UnlockWithPasswordSharedMessage"));
            var answer = await server.NextMessageToAsync(phone, TimeSpan.FromSeconds(60));
            Console.WriteLine($"{phone} < {answer.DataType}: {answer.SerializedData}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Not sent: {ex.Message}");
        }
    }
});
await server.WaitForShutdownAsync();

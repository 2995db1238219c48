// Stands in for the logon screen beside the service run here (stubs/ServiceHost): connects to the
// service's credential-provider pipe, prints every command the service sends, answers a logon for the
// accounts given as user=password arguments, and sends what a user does on the logon screen, one line
// of standard input each: "link" (the command link), "pin <device> <pin> [old pin]",
// "password <device> <password>", "code <offline code>", "account <id>".
using CredentialProvider;

const string PipeName = "SolriRioCredentialProviderPipe";   // the pipe the service's CredentialProviderProxy owns
var accounts = args.Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
// A certificate logon is answered by the PIN of the virtual smart card the service keeps in its data folder.
var data = Environment.GetEnvironmentVariable("SOLRIRIO_DATA") ?? Path.Combine(Path.GetTempPath(), "solririo-service");
await using var logonScreen = new CredentialProviderClient(PipeName, accounts, data);
await logonScreen.ConnectAsync(60000);
Console.WriteLine($"Connected to {PipeName}.");
_ = Task.Run(() =>
{
    foreach (var command in logonScreen.Received.GetConsumingEnumerable())
        Console.WriteLine($"< {command.Code}: {(command.Code == ShownQrCode.Code ? ShownQrCode.Describe(command) : string.Join(" | ", command.Fields))}");
});
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int? code = words.FirstOrDefault() switch
    {
        "link" => CredentialProviderClient.CommandLinkPressed,
        "pin" => CredentialProviderClient.CheckPin,
        "password" => CredentialProviderClient.CheckPassword,
        "code" => CredentialProviderClient.OfflineCode,
        "account" => CredentialProviderClient.AccountSelected,
        _ => null,
    };
    if (code is int c)
        await logonScreen.SendAsync(c, words.Skip(1).ToArray());
    else
        Console.WriteLine("link | pin <device> <pin> [old pin] | password <device> <password> | code <code> | account <id>");
}

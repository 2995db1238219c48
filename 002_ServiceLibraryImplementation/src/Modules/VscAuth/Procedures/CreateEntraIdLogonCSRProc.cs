using SolriRio.Common.PubSubMessages.VscAuth;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Procedures;

/// <summary>
/// Sends a request to the desktop helper application to create a CSR for Entra ID with the given parameters and 
/// waits for the reply.
/// </summary>
internal sealed class CreateEntraIdLogonCSRProc
{
    private readonly ILogger _log;
    private readonly IMetaPubSub _metaPubSub;

    public CreateEntraIdLogonCSRProc(IMetaPubSub metaPubSub, ILogger log)
    {
        _log = log;
        _metaPubSub = metaPubSub;
    }

    public async Task<string> Run(string username, string cspName, string readerName, string pin, int timeout)
    {
        // The pin travels inside the message to the desktop helper.
        CreateEntraIdLogonCSRMessage message = new(username, cspName, readerName, pin);
        // Waits up to timeout, in the units Process expects, for the helper's reply. Failures from
        // Process are not caught here, so they reach the caller.
        CreateEntraIdLogonCSRFinishedMessage reply = await _metaPubSub.Process<CreateEntraIdLogonCSRMessage, CreateEntraIdLogonCSRFinishedMessage>(message, timeout);
        return reply.CSR;
    }
}

/*
 * Contract for submitting logons to the credential provider. Password and smart-card certificate
 * requests each return a LogonResultWait, which says whether the logon was accepted, refused,
 * timed out or lost its connection. The events report connection changes, provider activation and
 * command-link presses.
 */
using System;
using System.Threading.Tasks;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using ServiceLibrary.Implementation.NamedPipes;

namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    internal interface IWorkstationUnlocker
    {
        bool IsConnected { get; }

        event EventHandler<ClientConnectedEventArgs> Connected;
        event EventHandler<ClientDisconnectedEventArgs> Disconnected;
        event EventHandler<ProviderActivatedEventArgs> ProviderActivated;
        event EventHandler<CommandLinkPressedEventArgs> CommandLinkPressed;

        Task<LogonResultWait> SendLogonRequest(string login, string password, string previousPassword, string clientId = null);
        Task<LogonResultWait> SendCertLogonRequest(string username, string domain, string pin, string cardName, string readerName, string cspName, string clientId);
    }

    internal enum LogonResultWait
    {
        Accepted,
        Refused,
        TimedOut,
        Disconnected,
    }
}

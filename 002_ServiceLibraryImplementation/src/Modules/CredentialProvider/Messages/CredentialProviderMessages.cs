namespace ServiceLibrary.Implementation.Modules.CredentialProvider.Messages
{
    /// <summary>A credential provider connected to the logon pipe.</summary>
    internal sealed class CredentialProvider_ConnectedMessage
    {
        public CredentialProvider_ConnectedMessage(string clientId)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    internal sealed class CredentialProvider_DisconnectedMessage
    {
        public CredentialProvider_DisconnectedMessage(string clientId)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    /// <summary>The user pressed the command link on the logon screen.</summary>
    internal sealed class CredentialProvider_CommandLinkPressedMessage
    {
    }
}

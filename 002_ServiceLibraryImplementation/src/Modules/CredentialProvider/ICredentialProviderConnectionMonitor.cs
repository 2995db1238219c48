namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    /// <summary>
    /// Observes the live state of the credential provider's control pipe: it may connect after
    /// startup and may drop at any later moment, so "was it ever connected" answers the wrong
    /// question. The value read through this interface is authoritative at the moment it is read.
    /// </summary>
    public interface ICredentialProviderConnectionMonitor
    {
        /// <summary>True while a credential provider is connected to the control pipe.</summary>
        bool IsCredentialProviderConnected { get; }

        /// <summary>Raised on every transition with the new state; independent of console session lock events.</summary>
        event System.EventHandler<bool> CredentialProviderStateChanged;
    }
}

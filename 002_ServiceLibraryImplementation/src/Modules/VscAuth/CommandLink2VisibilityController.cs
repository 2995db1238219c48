/*
 * Shows or hides the second command link on a credential provider client, depending on whether any
 * passwordless pair settings exist. The constructor subscribes to the proxy's Connected and
 * ProviderActivated events. Both handlers pass the client id to UpdateControlLinkVisibility. That
 * method runs one update at a time, reads the settings and sends either localized link texts or a
 * hide request. It logs failures instead of throwing them.
 */
using SolriRio.Common.Settings;
using SolriRio.Common.Threading;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using ServiceLibrary.Implementation.NamedPipes;
using ServiceLibrary.Implementation.Settings;
using System;
using System.Threading.Tasks;
using SolriRio.Common.Localize;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class CommandLink2VisibilityController
    {
        private readonly ILogger _log;
        private readonly CredentialProviderProxy _cpProxy;
        /// <summary>
        /// A single slot, so updates from overlapping events run one at a time, across all clients.
        /// Two examples are the pair of updates after a connect and an activation arriving in
        /// between.
        /// </summary>
        private readonly SemaphoreQueue _visibilityUpdateSemaphore = new(1, 1);
        private readonly ISettingsManager<PasswordlessAuthSettings> _plaSettingsManager;

        public CommandLink2VisibilityController(CredentialProviderProxy cpProxy, 
            ISettingsManager<PasswordlessAuthSettings> plaSettingsManager,
            ILogger log)
        {
            _cpProxy = cpProxy;
            _plaSettingsManager = plaSettingsManager;
            _log = log;

            // Subscribing here means the controller reacts to every client that connects or
            // activates from the moment it is built.
            _cpProxy.Connected += CredentialProviderProxy_Connected;
            _cpProxy.ProviderActivated += CredentialProviderProxy_Activated;
        }

        bool IsOfflineAuthAvailable()
        {
            // A null pair array gives null from ?.Length, and null > 0 is false. So the link is
            // hidden both when the array is null and when it is empty.
            return _plaSettingsManager.Settings.PasswordlessAuthPairSettings?.Length > 0;
        }

        /// <summary>
        /// This is async void, which the event signature requires. UpdateControlLinkVisibility
        /// catches its own exceptions, so none escape to the event source.
        /// </summary>
        async void CredentialProviderProxy_Connected(object sender, ClientConnectedEventArgs e)
        {
            // The visibility is updated once right after the client connects
            // and once more after a short delay.
            await UpdateControlLinkVisibility(e.ClientId);
            // After the 200 ms wait, a second update runs with the settings as they are at that
            // moment.
            await Task.Delay(200);
            await UpdateControlLinkVisibility(e.ClientId);
        }

        async void CredentialProviderProxy_Activated(object sender, ProviderActivatedEventArgs e)
        {
            _log.LogDebug("ProviderActivated event received, clientId: " + e.ClientId);
            await UpdateControlLinkVisibility(e.ClientId);
        }

        private async Task UpdateControlLinkVisibility(string clientId)
        {
            // Every update waits here until the previous one has released the slot.
            await _visibilityUpdateSemaphore.WaitAsync();
            try
            {
                if (IsOfflineAuthAvailable())
                {
                    // The texts are looked up on each update, so they follow the translation in
                    // effect at that moment.
                    string linkText = TranslationSource.Instance["CredentialProvider.OfflineAuth.LogonWithOfflineCode"];
                    string linkDescription = TranslationSource.Instance["CredentialProvider.OfflineAuth.EnterOfflineCode"];
                    string closeButton = TranslationSource.Instance["CredentialProvider.OfflineAuth.Cancel"];

                    await _cpProxy.ShowCommandLink2(linkText, linkDescription, closeButton, clientId);
                }
                else
                {
                    await _cpProxy.HideCommandLink2(clientId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while updating control link visibility for CP with clientId: " + clientId);
            }
            finally
            {
                // The release is in finally so that a failed show or hide call doesn't block later
                // updates forever.
                _visibilityUpdateSemaphore.Release();
            }
        }
    }
}

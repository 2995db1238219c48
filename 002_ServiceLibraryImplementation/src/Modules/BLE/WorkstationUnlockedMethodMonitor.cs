/*
 * Tracks whether the workstation was last unlocked over BLE. A caller raises the flag with
 * SetUnlockedByBle. The flag stays set until the credential provider connection monitor raises
 * CredentialProviderStateChanged with a connected state, which clears it. The constructor
 * subscribes to that event, so the flag can be reset from the start.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using System;

namespace ServiceLibrary.Implementation.Modules.BLE
{
    class WorkstationUnlockedMethodMonitor
    {
        private readonly ICredentialProviderConnectionMonitor _connectionState;

        private bool _workstationUnlockedByBle = false;

        public bool WorkstationUnlockedByBle { get { return _workstationUnlockedByBle; } }

        public WorkstationUnlockedMethodMonitor(ICredentialProviderConnectionMonitor connectionState)
        {
            _connectionState = connectionState ?? throw new ArgumentNullException(nameof(connectionState));
            _connectionState.CredentialProviderStateChanged += OnCredentialProviderStateChanged;
        }

        public void SetUnlockedByBle()
        {
            _workstationUnlockedByBle = true;
        }

        private void OnCredentialProviderStateChanged(object sender, bool isConnected)
        {
            // A disconnect leaves the flag as it is; only a report of connected resets it.
            if (isConnected)
            {
                _workstationUnlockedByBle = false;
            }
        }
    }
}

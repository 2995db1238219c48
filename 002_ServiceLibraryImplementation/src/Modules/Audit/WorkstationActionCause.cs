/*
 * Immutable value that describes why the next workstation action happens, as a trigger string, a
 * vault kind and a vault name. The constructor is private, so the static members are the only way
 * to build one. Each of them fixes the trigger and kind strings, and callers pass only the name
 * and, for some mobile causes, whether the unlock was passwordless.
 */
namespace ServiceLibrary.Implementation.Modules.Audit
{
    // Cause of the action the lock agent is about to take on the workstation.
    public sealed class WorkstationActionCause
    {
        public string Trigger { get; }
        public string VaultKind { get; }
        public string VaultName { get; }

        private WorkstationActionCause(string trigger, string vaultKind, string vaultName)
        {
            Trigger = trigger;
            VaultKind = vaultKind;
            VaultName = vaultName;
        }

        public static WorkstationActionCause HardwareVaultProximity(string vaultName)
            => new WorkstationActionCause("hardware_vault_proximity", "hardware_vault", vaultName);

        public static WorkstationActionCause HardwareVaultUserConnect(string vaultName)
            => new WorkstationActionCause("hardware_vault_user_connect", "hardware_vault", vaultName);

        public static WorkstationActionCause HardwareVaultTap(string vaultName)
            => new WorkstationActionCause("hardware_vault_tap", "hardware_vault", vaultName);

        public static WorkstationActionCause MobileBle(bool passwordless, string mobileName)
            => new WorkstationActionCause(passwordless ? "mobile_ble_passwordless" : "mobile_ble_password_based",
                                          "mobile_authenticator", mobileName);

        /// <summary>
        /// A server-relayed, password-based unlock drops the mobile name. For example,
        /// MobileServer(false, "Phone") gives trigger mobile_server_password_based with VaultName
        /// null, while MobileServer(true, "Phone") keeps "Phone".
        /// </summary>
        public static WorkstationActionCause MobileServer(bool passwordless, string mobileName)
            => new WorkstationActionCause(passwordless ? "mobile_server_passwordless" : "mobile_server_password_based",
                                          "mobile_authenticator", passwordless ? mobileName : null);

        public static WorkstationActionCause MobileOfflinePassword(string mobileName)
            => new WorkstationActionCause("mobile_offline_password", "mobile_authenticator", mobileName);

        public static WorkstationActionCause MobileProximity(string mobileName)
            => new WorkstationActionCause("mobile_ble_proximity", "mobile_authenticator", mobileName);

        /// <summary>
        /// One instance shared by every caller, with no vault kind or name; the type has no
        /// setters, so no caller can change it.
        /// </summary>
        public static WorkstationActionCause UserInitiated { get; } = new WorkstationActionCause("user_initiated", null, null);
    }
}

/*
 * Snake_case string constants for audit events, grouped as vault kinds, event triggers and event
 * types. Their text is what gets carried, so changing a value changes the string every user of the
 * constant sends.
 */
namespace SolriRio.Common.Audit;

/// <summary>
/// Two vault kinds, one for a hardware vault and one for a mobile authenticator.
/// </summary>
public static class VaultKinds
{
    public const string HardwareVault = "hardware_vault";
    public const string MobileAuthenticator = "mobile_authenticator";
}

/// <summary>
/// Triggers are split by realm: hardware vault proximity, connect, tap and user action, then mobile
/// BLE, server and offline variants.
/// </summary>
public static class WorkstationEventTriggers
{
    // HwVault realm.
    public const string HardwareVaultProximity = "hardware_vault_proximity";
    public const string HardwareVaultUserConnect = "hardware_vault_user_connect";
    public const string HardwareVaultTap = "hardware_vault_tap";
    public const string UserInitiated = "user_initiated";

    // Mobile realm.
    public const string MobileBlePasswordless = "mobile_ble_passwordless";
    public const string MobileBlePasswordBased = "mobile_ble_password_based";
    public const string MobileServerPasswordless = "mobile_server_passwordless";
    public const string MobileServerPasswordBased = "mobile_server_password_based";
    public const string MobileOfflinePassword = "mobile_offline_password";
    public const string MobileBleProximity = "mobile_ble_proximity";
}

/// <summary>
/// Success and failed pairs cover unlock and hardware vault authentication, with one constant per
/// delivered credential part: login, password and OTP.
/// </summary>
public static class WorkstationEventTypes
{
    public const string WorkstationLoggedOn = "workstation_logged_on";
    public const string WorkstationLoggedOff = "workstation_logged_off";
    public const string WorkstationLocked = "workstation_locked";

    // Unlock-outcome events.
    public const string WorkstationUnlockSuccess = "workstation_unlock_success";
    public const string WorkstationUnlockFailed = "workstation_unlock_failed";

    public const string HardwareVaultAuthenticationSuccess = "hardware_vault_authentication_success";
    public const string HardwareVaultAuthenticationFailed = "hardware_vault_authentication_failed";

    // Password-agent credential delivery.
    public const string CredentialLoginUsed = "credential_login_used";
    public const string CredentialPasswordUsed = "credential_password_used";
    public const string CredentialOtpUsed = "credential_otp_used";
}

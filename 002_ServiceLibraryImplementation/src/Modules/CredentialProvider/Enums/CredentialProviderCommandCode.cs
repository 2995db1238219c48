/*
 * Codes for commands sent to the credential provider. The values are set explicitly and skip
 * numbers, so a new member must be given its own number rather than reuse a listed one.
 */
namespace ServiceLibrary.Implementation.Modules.CredentialProvider.Enums
{
    enum CredentialProviderCommandCode
    {
        Unknown = 0,
        Logon = 1,
        Error = 2,
        Notification = 6,
        GetPin = 8,
        HidePinUi = 9,
        GetConfirmedPin = 10,
        GetOldAndConfirmedPin = 11,
        UpdateCommandLink = 14,
        GetPassword = 15,
        HidePasswordUi = 16,
        CertLogon = 17,
        UpdateCommandLink2 = 18,
        ShowQrCode = 19,
        ShowAccountList = 20,
        HideAccountList = 21,
    }
}

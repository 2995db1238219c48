/*
 * Codes for events reported by the credential provider; they start at 101, so they never overlap
 * the command codes.
 */
namespace ServiceLibrary.Implementation.Modules.CredentialProvider.Enums
{
    enum CredentialProviderEventCode
    {
        Unknown = 0,
        LogonResolution = 101,
        CheckPin = 105,
        LogonResult = 106,
        CheckPasswordRequest = 108,
        CommandLinkPressed = 109,
        CheckOfflineAuthCode = 110,
        AccountSelected = 111,
    }
}

/*
 * Which QR code is shown: none, one for BLE, or one for the server.
 */
namespace ServiceLibrary.Implementation.Modules.CredentialProviderQr
{
    internal enum QrKind
    {
        None,
        Ble,
        Server,
    }
}

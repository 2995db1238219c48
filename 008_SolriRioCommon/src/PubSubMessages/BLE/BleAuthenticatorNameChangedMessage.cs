/*
 * Message carrying a changed BLE authenticator name, stored as given, null included.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class BleAuthenticatorNameChangedMessage
    {
        public string Name { get; set; }

        public BleAuthenticatorNameChangedMessage(string name)
        {
            Name = name;
        }
    }
}

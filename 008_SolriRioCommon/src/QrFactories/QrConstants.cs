/*
 * Internal URI prefix for authenticator QR payloads, visible only inside this assembly.
 */
namespace SolriRio.Common.QrFactories
{
    static class QrConstants
    {
        internal const string ValvavanAuthenticatorPrefix = "valvavan://authenticator/?";
    }
}

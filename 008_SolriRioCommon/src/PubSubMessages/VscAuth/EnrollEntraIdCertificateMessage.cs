/*
 * Carries four strings (username, CSP name, reader name, PIN) fixed at construction, with no
 * setters afterward.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class EnrollEntraIdCertificateMessage
    {
        public string Username { get; }
        public string CspName { get; }
        public string ReaderName { get; }
        public string Pin { get; }

        /// <summary>
        /// Arguments are stored unchecked, so null or empty strings pass through as given.
        /// </summary>
        public EnrollEntraIdCertificateMessage(string username, string cspName, string readerName, string pin)
        {
            Username = username;
            CspName = cspName;
            ReaderName = readerName;
            Pin = pin;
        }
    }
}

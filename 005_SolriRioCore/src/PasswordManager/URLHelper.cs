using System;

namespace SolriRio.Core.PasswordManager
{
    public static class URLHelper
    {
        private static readonly Lazy<IPublicSuffix> Suffixes = new Lazy<IPublicSuffix>(() => new PublicSuffix(PublicSuffix.ListPath));

        /// <summary>
        /// The registrable domain of a host as UrlNormalizer gives it ("mail.example.co.uk:8443" gives
        /// "example.co.uk:8443"): the public suffix and one label more, the port kept. Empty when the
        /// host is itself a public suffix.
        /// </summary>
        public static string GetRegistrableDomain(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;

            string port = string.Empty;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                port = host.Substring(colon);
                host = host.Substring(0, colon);
            }

            string suffix = Suffixes.Value.GetTLD(host);
            string trimmed = host.Trim('.').ToLowerInvariant();
            if (suffix.Length == 0 || trimmed.Length <= suffix.Length)
                return string.Empty;

            string rest = trimmed.Substring(0, trimmed.Length - suffix.Length - 1);
            return rest.Substring(rest.LastIndexOf('.') + 1) + "." + suffix + port;
        }
    }
}

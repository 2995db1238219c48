/*
 * Normalizes an entered server address to a scheme-plus-host URI string, dropping any path and
 * defaulting to https; blank input gives an empty string.
 */
namespace ServiceLibrary.Implementation.Modules.Server
{
    using System;

    internal static class ServerAddress
    {
        public static string Format(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return string.Empty;
            }

            // The host keeps its port; https unless the address itself asks for http.
            string host = GetHostFromAddress(address);
            string scheme = address.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;

            string uriString = new Uri($"{scheme}://{host}").ToString();

            return uriString;
        }

        private static string GetHostFromAddress(string address)
        {
            address = address.Trim();

            while (address.Contains("://"))
            {
                address = address.Split(new string[] { "://" }, StringSplitOptions.None)[1];
            }

            return address.Split('/')[0].Replace("/", "");
        }
    }
}

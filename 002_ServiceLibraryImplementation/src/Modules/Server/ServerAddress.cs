namespace ServiceLibrary.Implementation.Modules.Server
{
    using System;

    internal static class ServerAddress
    {
        public static string Format(string address)
        {
            // Blank or whitespace input gives an empty string instead of an https address.
            if (string.IsNullOrWhiteSpace(address))
            {
                return string.Empty;
            }

            string host = GetHostFromAddress(address);

            string uriString = new UriBuilder
            {
                Scheme = "https",
                Host = host,
            }.ToString();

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

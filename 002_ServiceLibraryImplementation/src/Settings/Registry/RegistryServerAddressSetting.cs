/*
 * Reads and writes the management server address in the application's registry key.
 * GetServerAddress checks, in turn, that the root key exists, that the value is present, that it
 * is a string, that it is not blank and that it parses as an absolute http or https URI. Any
 * failed check throws; the exception is logged at error level and an empty string is returned
 * instead, so callers get either a checked address or empty. SetServerAddress writes the value
 * without checks and lets a missing key surface as an exception.
 */
using SolriRio.Common.RegistryUtils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace ServiceLibrary.Implementation.Settings.Registry
{
    /// <summary>
    /// Where the management server's address is kept between runs; empty where none is kept or it isn't valid.
    /// </summary>
    public interface IServerAddressSetting
    {
        string GetServerAddress(ILogger log);
        void SetServerAddress(string address);
    }

    /// <summary>
    /// Keeps the address in the string value client_server_address under the application's registry key.
    /// </summary>
    internal sealed class RegistryServerAddressSetting : IServerAddressSetting
    {
        public string GetServerAddress(ILogger log)
        {
            try
            {
                // The key is opened read-only, and a null key becomes an exception so that it
                // shares the single logging path below.
                var rootKey = ApplicationRegistryRoot.GetRootRegistryKey(false);
                if (rootKey is null)
                    throw new KeyNotFoundException($"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");

                object addressObj = rootKey.GetValue(ApplicationRegistryValues.SERVER_ADDRESS);

                if (addressObj == null)
                    throw new ArgumentNullException($"client_server_address value is null or empty. " +
                        $"Please specify server address in registry under value client_server_address. " +
                        $"Key: HKLM\\SOFTWARE\\Valvavan\\DesktopApp");

                // A value of another registry type fails here; for example, a DWORD is read back
                // as an int.
                if (!(addressObj is string))
                    throw new FormatException("client_server_address could not be cast to string. " +
                        "Check that its value has REG_SZ type");

                // GetValue returns object?; both branches above already dispose of the
                // null and non-string cases, so the cast only silences the NRT warning.
                string address = (string)addressObj;

                // An empty or whitespace-only REG_SZ is treated like a missing value.
                if (string.IsNullOrWhiteSpace(address))
                    throw new ArgumentNullException($"client_server_address value is null or empty. " +
                        $"Please specify server address in registry under value client_server_address. " +
                        $"Key: HKLM\\SOFTWARE\\Valvavan\\DesktopApp");

                // TryCreate also accepts schemes such as ftp or file, so the scheme check narrows
                // the result; a relative path fails to parse and reaches the throw below.
                if (System.Uri.TryCreate(address, System.UriKind.Absolute, out System.Uri? uri))
                {
                    if (uri.Scheme == System.Uri.UriSchemeHttp ||
                        uri.Scheme == System.Uri.UriSchemeHttps)
                    {
                        // The original string is returned, not uri.ToString(), so it keeps its
                        // exact spelling.
                        return address;
                    }
                }

                throw new ArgumentException($"Specified server address: ('{address}'), is not a correct absolute uri");
            }
            catch (Exception ex)
            {
                // The log message is only the class name; the details are in the logged exception.
                log.LogError(ex, nameof(RegistryServerAddressSetting));
            }

            return string.Empty;
        }

        public void SetServerAddress(string address)
        {
            var rootKey = ApplicationRegistryRoot.GetRootRegistryKey(true);
            if (rootKey is null)
                throw new KeyNotFoundException($"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");

            // Passing a string makes SetValue write REG_SZ, the type GetServerAddress requires.
            // Nothing is checked here, so an invalid address is stored and later read back as
            // empty.
            rootKey.SetValue(ApplicationRegistryValues.SERVER_ADDRESS, address);
        }
    }
}

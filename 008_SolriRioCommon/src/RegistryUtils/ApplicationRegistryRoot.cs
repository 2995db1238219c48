using Microsoft.Win32;
using System;
using System.Security.Principal;

namespace SolriRio.Common.RegistryUtils
{
    /// <summary>
    /// Both accessors return null instead of throwing when a key on the
    /// SOFTWARE\Valvavan\DesktopApp path does not exist.
    /// </summary>
    public static class ApplicationRegistryRoot
    {
        /// <summary>
        /// This is a display form using the HKLM abbreviation; the accessors below open the same
        /// keys by name and never read this string.
        /// </summary>
        public static string RootKeyPath { get; } = $@"HKLM\SOFTWARE\Valvavan\DesktopApp";

        /// <summary>
        /// Returns the "HKEY_LOCAL_MACHINE\SOFTWARE\Valvavan\DesktopApp" registry key, or null if it doesn't exist.
        /// </summary>
        /// <param name="writable">Whether to open it as writable.</param>
        /// <returns>The registry key.</returns>
        public static RegistryKey? GetRootRegistryKey(bool writable = false) =>
            // We open it this way instead of just using 'Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valvavan\DesktopApp")'
            // because we don't want to open all 3 keys in case they have to be opened as writable.
            RegistryKey
            .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
            ?.OpenSubKey("SOFTWARE")
            ?.OpenSubKey("Valvavan")
            ?.OpenSubKey("DesktopApp", writable) ?? null;   // Return null, and not a 'RegistryKey?'.

        /// <summary>
        /// Creates the "HKEY_LOCAL_MACHINE\SOFTWARE\Valvavan\DesktopApp" registry key (or returns it if it alerady exists).
        /// </summary>
        /// <returns>The registry key.</returns>
        /// <exception cref="AggregateException">One or more errors occured while creating the registry key.</exception>
        public static RegistryKey? CreateRootRegistryKey() =>
            // Again, we first open the "SOFTWARE" key as writable to ensure that we have
            // permissions to write to it before trying to create all child keys.
            Registry.LocalMachine?.OpenSubKey("SOFTWARE", writable: true)
            ?.CreateSubKey("Valvavan", writable: true)
            .CreateSubKey("DesktopApp", writable: true) ?? null;   // Return null, and not a 'RegistryKey?'.
    }
}

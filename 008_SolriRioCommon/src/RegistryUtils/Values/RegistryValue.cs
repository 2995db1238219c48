using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Principal;

namespace SolriRio.Common.RegistryUtils.Values
{
    using RegistryKey = Microsoft.Win32.RegistryKey;
    using RegistryValueKind = Microsoft.Win32.RegistryValueKind;


    /// <summary>
    /// Represents a type of value that an application may store in a registry key.
    /// </summary>
    public abstract class RegistryValue
    {
        #region Properties

        /// <summary>
        /// Gets the name of the value as it appears in the registry.
        /// </summary>
        protected readonly string _name;
        #endregion
        #region Construction

        /// <summary>
        /// Initializes a registry value with the specified properties.
        /// </summary>
        /// <param name="valueName">The name of the value as it appears in the registry.</param>
        public RegistryValue(string valueName) => _name = valueName;
        #endregion

        #region Registry reading and writing methods

        /// <summary>
        /// Deleting a value that does not exist does nothing here, so callers need not check first.
        /// </summary>
        public void DeleteValue(RegistryKey key)
        {
            // The check avoids the exception that RegistryKey.DeleteValue(string) throws when the
            // name is missing.
            if (DoesValueExist(key, _name)) key.DeleteValue(_name);
        }

        /// <summary>
        /// Determines whether the value by the specified name exists.
        /// </summary>
        /// <param name="key">The registry key to look in.</param>
        /// <param name="valueName">The value name to look for.</param>
        /// <returns>
        /// True if the value exists.
        /// False if it doesn't.
        /// </returns>
        protected bool DoesValueExist(RegistryKey key, string valueName) => key.GetValueNames().Contains(valueName);
        #endregion
    }
}

using System;
using System.Linq;
using SolriRio.Common.RegistryUtils.Values.Exceptions;

namespace SolriRio.Common.RegistryUtils.Values
{
    using RegistryKey = Microsoft.Win32.RegistryKey;
    using RegistryValueKind = Microsoft.Win32.RegistryValueKind;

    /// <summary>
    /// Represents a type of value that an application may store in a registry key.
    /// </summary>
    public class DwordValue : RegistryValue
    {
        #region Construction

        /// <summary>
        /// Initializes a registry value with the specified properties.
        /// </summary>
        /// <param name="valueName">The name of the value as it appears in the registry.</param>
        public DwordValue(string valueName) : base(valueName)
        {
        }
         #endregion

        #region Registry reading and writing methods

        /// <summary>
        /// Reads the registry value.
        /// </summary>
        /// <param name="key">The registry key to read from.</param>
        /// <returns>The value in the registry.</returns>
        /// <exception cref="RegistryValueNotFoundException">The value doesn't exist.</exception>
        /// <exception cref="InvalidRegistryValueTypeException">The value is not a DWORD.</exception>
        public virtual int GetValue(RegistryKey key)
        {
            // Checking the name first makes a missing value raise RegistryValueNotFoundException,
            // which TryGetValue turns into its default.
            if (!DoesValueExist(key, _name)) throw new RegistryValueNotFoundException();

            object? value = key.GetValue(_name);
            if (value == null) throw new RegistryValueNotFoundException();    // Cannot happen, but the compiler complains otherwise.

            // String values such as "12" are accepted, but text like "abc" or "99999999999" makes
            // int.Parse throw FormatException or OverflowException. These are not
            // RegistryValueException subclasses, so TryGetValue does not catch them.
            return key.GetValueKind(_name) switch                    // Our value may be of different types. Take appropriate action.
            {
                RegistryValueKind.String => int.Parse((string)value),    // If it's a string, parse it to integer.
                RegistryValueKind.DWord => (int)value,                   // If DWORD, that's exactly what we need.
                _ => throw new InvalidRegistryValueTypeException()       // If it's neither, throw an exception.
            };
        }

        /// <summary>
        /// Returns false and hands back defaultValue when the value is missing or of an unsupported
        /// kind.
        /// </summary>
        public bool TryGetValue(RegistryKey key, int defaultValue, out int value)
        {
            try
            {
                value = GetValue(key);
                return true;
            }
            catch (RegistryValueException)
            {
                value = defaultValue;
                return false;
            }
        }

        /// <summary>
        /// Writes a value to the registry.
        /// </summary>
        /// <param name="key">The registry key to write to.</param>
        /// <param name="value">The value to write.</param>
        public void SetValue(RegistryKey key, int value)
        {
            // A value of any other kind is removed first, so after this method it is always stored
            // as a DWORD.
            if (DoesValueExist(key, _name) && key.GetValueKind(_name) != RegistryValueKind.DWord)
                key.DeleteValue(_name);   // The value exists, but it is not a DWORD. Convert it to a DWORD.

            key.SetValue(_name, value, RegistryValueKind.DWord);
        }
        #endregion
    }
}

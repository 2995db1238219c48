/*
 * Internal base type. DwordValue.TryGetValue catches it, which covers both derived registry value
 * exceptions.
 */
using System;

namespace SolriRio.Common.RegistryUtils.Values.Exceptions
{
    internal class RegistryValueException : Exception
    {
        public RegistryValueException() : base()
        {
        }
    }
}

/*
 * Thrown by DwordValue.GetValue when a value exists but is neither a string nor a DWORD.
 */
namespace SolriRio.Common.RegistryUtils.Values.Exceptions
{
    internal class InvalidRegistryValueTypeException : RegistryValueException
    {
        public InvalidRegistryValueTypeException() : base()
        {
        }
    }
}

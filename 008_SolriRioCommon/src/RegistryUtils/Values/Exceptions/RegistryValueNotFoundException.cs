/*
 * Thrown when the requested value name is absent from the registry key.
 */
namespace SolriRio.Common.RegistryUtils.Values.Exceptions
{
    internal class RegistryValueNotFoundException : RegistryValueException
    {
        public RegistryValueNotFoundException() : base()
        {
        }
    }
}

/*
 * A DWORD registry value with the fixed name "nvkh". Its TryGetValue overload yields 0 and false
 * when the value is missing or is neither a string nor a DWORD.
 */
namespace SolriRio.Common.RegistryUtils.Values
{
    using RegistryKey = Microsoft.Win32.RegistryKey;
    using RegistryValueKind = Microsoft.Win32.RegistryValueKind;

    public sealed class RegTpmRootKeyHandle : DwordValue
    {
        public RegTpmRootKeyHandle() : base("nvkh")
        {
        }

        public bool TryGetValue(RegistryKey key, out int value)
        {
            return TryGetValue(key, 0, out value);
        }
    }
}

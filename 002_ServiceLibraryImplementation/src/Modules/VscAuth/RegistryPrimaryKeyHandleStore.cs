using SolriRio.Common.RegistryUtils;
using SolriRio.Common.RegistryUtils.Values;
using Microsoft.Win32;
using System.Collections.Generic;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    /// <summary>
    /// Where the persistent TPM primary key's handle is kept between runs; 0 means no key.
    /// </summary>
    public interface IPrimaryKeyHandleStore
    {
        uint ReadPrimaryKeyHandle();
        void SavePrimaryKeyHandle(uint handle);
    }

    /// <summary>
    /// Keeps the handle in the DWORD "nvkh" under the application's registry key.
    /// </summary>
    internal sealed class RegistryPrimaryKeyHandleStore : IPrimaryKeyHandleStore
    {
        public void SavePrimaryKeyHandle(uint handle)
        {
            RegistryKey rootKey = ApplicationRegistryRoot.GetRootRegistryKey(true);

            if (rootKey is null)
                throw new KeyNotFoundException(
                    $"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");

            // The uint is stored as a signed int, so handles with the top bit set are written as
            // negative numbers and recovered by the cast when read.
            new RegTpmRootKeyHandle().SetValue(rootKey, (int)handle);
        }

        public uint ReadPrimaryKeyHandle()
        {
            RegistryKey rootKey = ApplicationRegistryRoot.GetRootRegistryKey(false);

            if (rootKey is null)
                throw new KeyNotFoundException(
                    $"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");

            new RegTpmRootKeyHandle().TryGetValue(rootKey, out int handle);
            // The handle is stored as an int, so the cast back to uint restores any handle above
            // int.MaxValue. A missing value leaves 0, which GetPrimaryKeyHandle treats as "no
            // key".
            return (uint)handle;
        }
    }
}

using SolriRio.Common.RegistryUtils;
using SolriRio.Common.RegistryUtils.Values;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Security.Tpm;
using System.Collections.Generic;
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class TpmPrimaryKeyManager : Security.Tpm.IPrimaryKeyHandleProvider
    {
        private const uint PrimaryKeyPersistentHandle = 7783900u;

        private readonly Security.Tpm.ITpmDeviceFactory _tpmDeviceFactory;

        public TpmPrimaryKeyManager(Security.Tpm.ITpmDeviceFactory tpmDeviceFactory)
        {
            _tpmDeviceFactory = tpmDeviceFactory;
        }

        public TpmHandle GetPrimaryKeyHandle()
        {
            uint savedPrimaryKeyHandle = ReadPrimaryKeyHandleFromRegistry();

            // Zero means no saved key, either because none was created or because DeletePrimaryKey
            // cleared it.
            if (savedPrimaryKeyHandle != 0)
            {
                return new TpmHandle(savedPrimaryKeyHandle);
            }
            else
            {
                return null;
            }
        }

        public void CreateAndSavePrimaryKey()
        {
            using (var tpmSession = new Tpm2Session(_tpmDeviceFactory))
            {
                tpmSession.Connect();

                var aes128PrimaryKeyTemplate = new Aes128PrimaryKeyTemplate();
                // Создание основного ключа
                var primaryKeyHandle = tpmSession.CreatePrimaryKey(aes128PrimaryKeyTemplate.Template);

                try
                {
                    // Сохранение ключа в память TPM
                    var savedKeyHandle = tpmSession.MoveIntoNVMemory(primaryKeyHandle, PrimaryKeyPersistentHandle);

                    try
                    {
                        SavePrimaryKeyHandleToRegistry(savedKeyHandle.handle);
                    }
                    catch
                    {
                        // Если не можем сохранить ключ, необходимо освободить ресурсы.
                        tpmSession.RemoveFromNVMemory(savedKeyHandle);
                        throw;
                    }
                }
                finally
                {
                    // Удаление основного ключа из памяти 
                    tpmSession.FlushContext(primaryKeyHandle);
                }
            }
        }

        public void DeletePrimaryKey()
        {
            using (var tpmSession = new Tpm2Session(_tpmDeviceFactory))
            {
                tpmSession.Connect();
                var primaryKeyHandle = GetPrimaryKeyHandle();
                // Удаление основного ключа из памяти 
                tpmSession.RemoveFromNVMemory(primaryKeyHandle);
                // The registry is cleared only after the chip copy is removed, so a failed removal
                // leaves the saved handle in place.
                SavePrimaryKeyHandleToRegistry(0);
            }
        }

        private void SavePrimaryKeyHandleToRegistry(uint handle)
        {
            RegistryKey rootKey = ApplicationRegistryRoot.GetRootRegistryKey(true);

            if (rootKey is null)
                throw new KeyNotFoundException(
                    $"Couldn't find root registry key. ({ApplicationRegistryRoot.RootKeyPath})");

            // The uint is stored as a signed int, so handles with the top bit set are written as
            // negative numbers and recovered by the cast when read.
            new RegTpmRootKeyHandle().SetValue(rootKey, (int)handle);
        }

        private uint ReadPrimaryKeyHandleFromRegistry()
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

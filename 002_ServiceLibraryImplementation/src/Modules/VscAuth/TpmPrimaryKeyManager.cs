/*
 * Manages a TPM primary key kept at a fixed persistent handle and records that handle in a
 * separate store. Creation builds an AES-128 primary key in a session, moves it into TPM
 * non-volatile memory, and then records the persistent handle. Reading only consults the store and
 * does not touch the TPM. Deletion removes the persistent copy first and then records zero, which
 * the store treats as meaning no key.
 */
using ServiceLibrary.Implementation.Security.Tpm;
using Tpm2Lib;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class TpmPrimaryKeyManager : Security.Tpm.IPrimaryKeyHandleProvider
    {
        /// <summary>
        /// Every create moves the key into this same persistent slot.
        /// </summary>
        private const uint PrimaryKeyPersistentHandle = 7783900u;

        private readonly Security.Tpm.ITpmDeviceFactory _tpmDeviceFactory;
        private readonly IPrimaryKeyHandleStore _handleStore;

        public TpmPrimaryKeyManager(Security.Tpm.ITpmDeviceFactory tpmDeviceFactory, IPrimaryKeyHandleStore handleStore)
        {
            _tpmDeviceFactory = tpmDeviceFactory;
            _handleStore = handleStore;
        }

        public TpmHandle GetPrimaryKeyHandle()
        {
            uint savedPrimaryKeyHandle = _handleStore.ReadPrimaryKeyHandle();

            // A stored zero means nothing is recorded, so callers get null rather than a handle
            // wrapping 0.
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

                // The finally flushes the transient key in every case, so only the persistent copy
                // remains if the move succeeded.
                try
                {
                    // Сохранение ключа в память TPM
                    var savedKeyHandle = tpmSession.MoveIntoNVMemory(primaryKeyHandle, PrimaryKeyPersistentHandle);

                    try
                    {
                        // Stores the raw uint that GetPrimaryKeyHandle later wraps again.
                        _handleStore.SavePrimaryKeyHandle(savedKeyHandle.handle);
                    }
                    catch
                    {
                        // Если не можем сохранить ключ, необходимо освободить ресурсы.
                        tpmSession.RemoveFromNVMemory(savedKeyHandle);
                        // The exception is rethrown after the persistent copy is removed, so the
                        // caller still sees the store failure.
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
                // The handle comes from the store rather than the constant, so the removed key is
                // the one recorded at creation.
                var primaryKeyHandle = GetPrimaryKeyHandle();
                // Удаление основного ключа из памяти 
                tpmSession.RemoveFromNVMemory(primaryKeyHandle);
                // The saved handle is cleared only after the chip copy is removed, so a failed removal
                // leaves the saved handle in place.
                _handleStore.SavePrimaryKeyHandle(0);
            }
        }
    }
}

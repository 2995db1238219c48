/*
 * Stores and retrieves TPM-protected offline logon data, with one file per offline id in the
 * storage folder. SaveData encrypts a batch of entries, one per HOTP counter, and writes them to a
 * new file whose name begins with the id letter. Before writing, it shreds any earlier file for
 * that id. GetData finds the file by that prefix and decrypts the entry matching the code's
 * counter with the OTP. It then drops that entry and every lower counter and rewrites the file, so
 * that a code, and any earlier one, can't be used again.
 */
using SolriRio.Common.IO;
using SolriRio.Common.Settings;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Security.Tpm;
using ServiceLibrary.Implementation.Settings;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tpm2Lib;
using System.IO;
using ServiceLibrary.Implementation.Utils;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class OfflineAuthDataManager
    {
        private readonly string _storageFolderPath;
        private readonly ISettingsManager<PasswordlessAuthSettings> _plaSettingsManager;
        private readonly IFileSerializer _fileSerializer;
        private readonly IPrimaryKeyHandleProvider _primaryKeyHandleProvider;
        private readonly ITpmDeviceFactory _tpmDeviceFactory;

        public OfflineAuthDataManager(string storageFolderPath,
            ISettingsManager<PasswordlessAuthSettings> plaSettingsManager,
            IFileSerializer fileSerializer,
            IPrimaryKeyHandleProvider primaryKeyHandleProvider,
            ITpmDeviceFactory tpmDeviceFactory)
        {
            _storageFolderPath = storageFolderPath ?? throw new ArgumentNullException(nameof(storageFolderPath));
            _plaSettingsManager = plaSettingsManager ?? throw new ArgumentNullException(nameof(plaSettingsManager));
            _fileSerializer = fileSerializer ?? throw new ArgumentNullException(nameof(fileSerializer));
            _primaryKeyHandleProvider = primaryKeyHandleProvider ?? throw new ArgumentNullException(nameof(primaryKeyHandleProvider));
            _tpmDeviceFactory = tpmDeviceFactory ?? throw new ArgumentNullException(nameof(tpmDeviceFactory));
        }

        public char GetAvailableOfflineId()
        {
            // The query runs lazily on each Contains call. A null pair array makes Select throw
            // ArgumentNullException.
            var usedIds = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.Select(p => p.OfflineId);

            for (char id = 'A'; id <= 'Y'; id++)
            {
                if (!usedIds.Contains(id))
                    return id;
            }

            // Reached only when all 25 letters A to Y are taken.
            throw new OfflineIdLimitReachedException();
        }

        public void ClearData(char offlineId)
        {
            string filePath = GetFilePathFromOfflineId(offlineId);
            // An empty path means no file begins with this id, so there is nothing to shred.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                FileShredder.ShredFile(filePath);
            }
        }

        public OfflineAuthData GetData(OfflineAuthCode authCode)
        {
            string filePath = GetFilePathFromOfflineId(authCode.OfflineId);
            var protectedOfflineData = _fileSerializer.Deserialize<ProtectedOfflineAuthDataCollection>(filePath);

            if (protectedOfflineData != null)
            {
                // First throws InvalidOperationException when no entry has this counter. That
                // includes a code whose counter was already used or passed, because those entries
                // are removed below.
                var protectedOfflineDataEntry = protectedOfflineData.Items.First(i => i.Counter == authCode.Counter);
                TpmHandle parentKeyHandle = _primaryKeyHandleProvider.GetPrimaryKeyHandle();

                using (var tpmSession = new Tpm2Session(_tpmDeviceFactory))
                {
                    tpmSession.Connect();

                    // A null handle returns null without changing the file, so the code stays
                    // usable.
                    if (parentKeyHandle is not null)
                    {
                        OfflineAuthData data = OfflineDataEncryption.Decrypt(
                                protectedOfflineDataEntry, authCode.Otp,
                                tpmSession, parentKeyHandle);

                        // Remove all counters older current counter, including it
                        protectedOfflineData.Items.RemoveAll(i => i.Counter <= authCode.Counter);
                        // This runs whenever the handle is present, even if Decrypt returned null
                        // because a blob was missing.
                        _fileSerializer.Serialize(filePath, protectedOfflineData);
                        return data;
                    }
                    return null;
                }
            }
            else
            {
                // Deserializing returned nothing for the file found by the id prefix.
                throw new Exception($"Protected data is null");
            }
        }

        /// <summary>
        /// Passes codeLength and maxCount through to the encryption, which creates entries for
        /// counters 0 to maxCount-1.
        /// </summary>
        public void SaveData(char offlineId, OfflineAuthData data, byte[] secret, int codeLength, int maxCount)
        {
            string fileName = GetRandomFileNameFromOfflineId(offlineId);
            string filePath = Path.Combine(_storageFolderPath, fileName);

            // This check runs before any file is touched, so a missing key leaves the existing
            // data in place.
            TpmHandle parentKeyHandle = _primaryKeyHandleProvider.GetPrimaryKeyHandle()
                ?? throw new InvalidOperationException("Cannot save offline authentication data: the TPM primary key handle is unavailable.");

            using (var tpmSession = new Tpm2Session(_tpmDeviceFactory))
            {
                tpmSession.Connect();
                // Encrypt data with secret and pin
                ProtectedOfflineAuthDataCollection protectedData = OfflineDataEncryption.Encrypt(data, secret, codeLength, maxCount,
                    tpmSession, parentKeyHandle);

                // The directory must exist first, because ClearData enumerates it.
                Directory.CreateDirectory(_storageFolderPath);
                // Clearing comes before the new file is written. Otherwise the prefix lookup in
                // ClearData could find and shred the new file instead of the old one.
                ClearData(offlineId);

                _fileSerializer.Serialize(filePath, protectedData);
            }
        }

        /// <summary>
        /// Get the file path of the offline data by the offlineId
        /// </summary>
        private string GetFilePathFromOfflineId(char offlineId)
        {
            // Returns the first file, in enumeration order, whose name begins with the id letter.
            foreach (var filePath in Directory.EnumerateFiles(_storageFolderPath))
            {
                string fileName = Path.GetFileName(filePath);
                // The comparison ignores case because saved names are lowercased, while ids are
                // uppercase letters.
                if (fileName.StartsWith($"{string.Empty}{offlineId}", StringComparison.OrdinalIgnoreCase))
                {
                    return filePath;
                }
            }

            return string.Empty;
        }

        private static string GetRandomFileNameFromOfflineId(char offlineId)
        {
            var sb = new StringBuilder();
            sb.Append(offlineId);
            // Append 7 random chars
            sb.Append(Guid.NewGuid().ToString().AsSpan(1, 7));
            return sb.ToString().ToLower();
        }
    }
}

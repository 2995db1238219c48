/*
 * Keeps one pairing record per normalised dongle serial, in memory and in a JSON file. The file is
 * read lazily on first use, under the lock, and cached after that; every Save or Delete that
 * changes something rewrites the whole file and then raises Changed outside the lock. Read and
 * write failures are logged, not thrown, so the records in memory can differ from the file.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    /// <summary>
    /// The pairing records, one per dongle serial, kept in a JSON file in the service's data folder.
    /// </summary>
    internal sealed class DonglePairingRecordStore : IDonglePairingRecordStore
    {
        /// <summary>
        /// Every dongle whose serial is null or blank shares the record stored under this key.
        /// </summary>
        private const string UnknownDongleKey = "(unknown dongle)";

        private readonly string _path;
        private readonly ILogger<DonglePairingRecordStore> _logger;
        private readonly object _lock = new();
        /// <summary>
        /// Null until the first call to Records; from then on the cached set is the source of truth
        /// and the file is not read again.
        /// </summary>
        private Dictionary<string, DonglePairingRecord>? _records;

        public DonglePairingRecordStore(ILogger<DonglePairingRecordStore> logger)
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolriRio", "dongle_pairings.json"), logger)
        {
        }

        public DonglePairingRecordStore(string path, ILogger<DonglePairingRecordStore> logger)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler? Changed;

        /// <summary>
        /// The key a dongle's records are stored under; a dongle whose serial is not known yet shares one key.
        /// </summary>
        public static string KeyOf(string? dongleSerial) =>
            string.IsNullOrWhiteSpace(dongleSerial) ? UnknownDongleKey : dongleSerial.Trim().ToUpperInvariant();

        public DonglePairingRecord? Get(string? dongleSerial)
        {
            lock (_lock)
                return Records().GetValueOrDefault(KeyOf(dongleSerial));
        }

        public void Save(DonglePairingRecord record)
        {
            ArgumentNullException.ThrowIfNull(record);
            lock (_lock)
            {
                // The record goes under KeyOf(record.Key) but is not itself changed: a Key of "
                // ab12 " is stored under "AB12" yet written to the file as " ab12 ", and it is
                // normalised again when the file is next loaded.
                Records()[KeyOf(record.Key)] = record;
                Write();
            }
            // Raised after the lock is released, so handlers run without holding it.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Delete(string? dongleSerial)
        {
            lock (_lock)
            {
                // When nothing was removed, the file is not rewritten and Changed is not raised.
                if (!Records().Remove(KeyOf(dongleSerial)))
                    return;
                Write();
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private Dictionary<string, DonglePairingRecord> Records()
        {
            if (_records is not null)
                return _records;

            // The empty set is cached before the read, so a failed read leaves it empty, and the
            // next Save writes a file holding only the new records.
            _records = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(_path))
                {
                    // A null result counts as no records; if two records normalise to the same
                    // key, the later one in the file wins.
                    foreach (var record in JsonSerializer.Deserialize<List<DonglePairingRecord>>(File.ReadAllText(_path)) ?? [])
                        _records[KeyOf(record.Key)] = record;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.LogWarning(ex, "Dongle pairing records at {Path} could not be read; starting with none.", _path);
            }
            return _records;
        }

        private void Write()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_records!.Values.ToList()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only logged: the in-memory change stands, and Save or Delete still raises
                // Changed.
                _logger.LogWarning(ex, "Dongle pairing records could not be written to {Path}.", _path);
            }
        }
    }
}

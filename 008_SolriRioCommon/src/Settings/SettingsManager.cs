/*
 * Holds one cached settings object behind a lock and moves it to and from a file through the
 * injected serializer. The Settings getter loads the file on first use and afterwards only clones
 * the cache. LoadSettings rereads the file. SaveSettings writes a copy first and caches it once
 * the write returns. Both raise SettingsChanged after the lock is released, each with its own
 * clone.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SolriRio.Common.IO;

namespace SolriRio.Common.Settings
{
    /// <summary>
    /// Keeps one settings object in a JSON file. Settings are read on first use; a missing or unreadable
    /// file gives the defaults of T. Every read returns a clone.
    /// </summary>
    public sealed class SettingsManager<T> : ISettingsManager<T> where T : BaseSettings, new()
    {
        private readonly IFileSerializer _fileSerializer;
        private readonly object _gate = new object();
        private T? _settings;

        public SettingsManager(string settingsFilePath, IFileSerializer fileSerializer)
        {
            SettingsFilePath = settingsFilePath;
            _fileSerializer = fileSerializer ?? throw new ArgumentNullException(nameof(fileSerializer));
        }

        public event EventHandler<SettingsChangedEventArgs<T>>? SettingsChanged;

        /// <summary>
        /// Changing the path reloads nothing; the cached settings stay until LoadSettings or
        /// SaveSettings.
        /// </summary>
        public string SettingsFilePath { get; set; }

        public T Settings
        {
            get
            {
                lock (_gate)
                {
                    // The first read loads the file without reporting a change.
                    return (T)(_settings ?? ReadFile()).Clone();
                }
            }
        }

        public Task<T> GetSettingsAsync() => Task.Run(() => Settings);

        public Task<T> LoadSettingsAsync() => Task.Run(LoadSettings);

        public T LoadSettings()
        {
            T loaded;
            lock (_gate)
            {
                loaded = ReadFile();
            }
            // The handler and the caller each get a separate clone, so neither can alter the cache
            // or the other's copy.
            SettingsChanged?.Invoke(this, new SettingsChangedEventArgs<T>((T)loaded.Clone()));
            return (T)loaded.Clone();
        }

        private T ReadFile()
        {
            // Only I/O, access and JSON errors give the defaults. Any other exception from the
            // serializer reaches the caller and leaves the cache as it was.
            try
            {
                _settings = File.Exists(SettingsFilePath)
                    ? _fileSerializer.Deserialize<T>(SettingsFilePath) ?? new T()
                    : new T();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                _settings = new T();
            }
            return _settings;
        }

        public T SaveSettings(T settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // Cloned before storing, so later changes to the caller's object don't reach the
            // cache.
            var saved = (T)settings.Clone();
            lock (_gate)
            {
                InitializeFileStruct();
                _fileSerializer.Serialize(SettingsFilePath, saved);
                _settings = saved;
            }
            SettingsChanged?.Invoke(this, new SettingsChangedEventArgs<T>((T)saved.Clone()));
            return (T)saved.Clone();
        }

        /// <summary>Creates the folder of the settings file.</summary>
        public void InitializeFileStruct()
        {
            string? folder = Path.GetDirectoryName(Path.GetFullPath(SettingsFilePath));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
        }
    }
}

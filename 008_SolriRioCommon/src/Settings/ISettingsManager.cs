/*
 * Settings store for a BaseSettings subtype with a parameterless constructor. It offers sync and
 * async loading, saving that returns T, a file path and a change event.
 */
using System;
using System.Threading.Tasks;

namespace SolriRio.Common.Settings
{
    public interface ISettingsManager<T> where T : BaseSettings, new()
    {
        event EventHandler<SettingsChangedEventArgs<T>> SettingsChanged;

        T Settings { get; }
        string SettingsFilePath { get; set; }

        Task<T> GetSettingsAsync();
        Task<T> LoadSettingsAsync();
        T SaveSettings(T settings);
        T LoadSettings();
        void InitializeFileStruct();
    }
}

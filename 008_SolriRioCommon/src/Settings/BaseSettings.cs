using System;

namespace SolriRio.Common.Settings
{
    /// <summary>
    /// A settings object kept by an <see cref="ISettingsManager{T}"/>; readers get clones, so they can't
    /// change what the manager holds.
    /// </summary>
    [Serializable]
    public abstract class BaseSettings : ICloneable
    {
        public abstract object Clone();
    }

    /// <summary>Marks a property that is stored in the settings file.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingAttribute : Attribute
    {
    }

    public sealed class SettingsChangedEventArgs<T> : EventArgs where T : BaseSettings, new()
    {
        public SettingsChangedEventArgs(T newSettings)
        {
            NewSettings = newSettings;
        }

        public T NewSettings { get; }
    }
}

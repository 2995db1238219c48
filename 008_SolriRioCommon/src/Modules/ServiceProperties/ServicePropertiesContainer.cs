using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolriRio.Common.Modules.ServiceProperties
{
    /// <summary>
    /// Container for service properties
    /// </summary>
    public sealed class ServicePropertiesContainer : IObservableServiceProperties
    {
        private bool _plaLimitReached;
        private bool _tpmEnabled;

        /// <summary>
        /// Setters raise PropertyChanged only when the value actually differs, so writing the same
        /// value twice notifies once.
        /// </summary>
        public bool PLALimitReached { 
            get => _plaLimitReached; 
            set => Set(ref _plaLimitReached, value);
        }

        public bool TpmEnabled { 
            get => _tpmEnabled; 
            set => Set(ref _tpmEnabled, value);
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify that a property value changed
        /// </summary>
        /// <param name="propertyName">Name of the changed property</param>
        private void OnPropertyChanged(string propertyName)
        {
            // Handlers run synchronously on the thread that called the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set field and notify if the value changed
        /// </summary>
        /// <returns>True if the value changed</returns>
        private bool Set<T>(ref T field, T newValue = default(T), [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue) == true)
            {
                return false;
            }

            field = newValue;
            OnPropertyChanged(propertyName);

            return true;
        }

        #endregion
    }
}

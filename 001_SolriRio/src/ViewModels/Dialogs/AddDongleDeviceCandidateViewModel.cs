/*
 * Wraps one pairable device candidate as a bindable item whose display name and signal strength
 * can change after creation, while pairing is delegated to a callback given the item itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace SolriRio.ViewModels.Dialogs
{
    public sealed partial class AddDongleDeviceCandidateViewModel : ObservableObject
    {
        private readonly Func<AddDongleDeviceCandidateViewModel, Task> _pair;

        public AddDongleDeviceCandidateViewModel(string address, string displayName, int rssi, Func<AddDongleDeviceCandidateViewModel, Task> pair)
        {
            Address = address;
            DisplayName = displayName;
            Rssi = rssi;
            _pair = pair;
        }

        public string Address { get; }

        [ObservableProperty]
        public partial string DisplayName { get; set; }

        /// <summary>
        /// SignalText is computed, so an Rssi change must also raise its notification; for example,
        /// Rssi -60 shows "-60 dBm".
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(SignalText))]
        public partial int Rssi { get; set; }

        public string SignalText => $"{Rssi} dBm";

        /// <summary>
        /// The generated PairCommand awaits the callback with this instance, so the caller knows
        /// which candidate to pair.
        /// </summary>
        [RelayCommand]
        private Task PairAsync() => _pair(this);
    }
}

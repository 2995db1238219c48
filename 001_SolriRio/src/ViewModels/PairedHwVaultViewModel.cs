using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.ViewModels
{
    /// <summary>
    /// A paired vault in the page's list, with its own connect button.
    /// </summary>
    public sealed partial class PairedHwVaultViewModel : ObservableObject
    {
        private readonly Func<PairedHwVaultViewModel, Task> _connect;

        [ObservableProperty]
        public partial string DisplayName { get; private set; } = string.Empty;

        [ObservableProperty]
        public partial string SerialNumber { get; private set; } = string.Empty;

        /// <summary>True while a connection the user asked for is running.</summary>
        [ObservableProperty]
        public partial bool IsBusy { get; private set; }

        [ObservableProperty]
        public partial HwVaultHeldFailureDto HeldFailure { get; private set; }

        /// <summary>The last connection the user asked for found no link to the vault.</summary>
        [ObservableProperty]
        public partial bool HasNoLink { get; private set; }

        public string DeviceId { get; }

        public PairedHwVaultViewModel(string deviceId, Func<PairedHwVaultViewModel, Task> connect)
        {
            DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
            _connect = connect ?? throw new ArgumentNullException(nameof(connect));
        }

        internal void Update(HwVaultDeviceDto device, bool isBusy, bool hasNoLink)
        {
            // The same fallback as the dongle flow's prompts: name, then vault id, then device id.
            DisplayName = device.DeviceName ?? device.Id ?? device.DeviceId;
            SerialNumber = device.SerialNumber ?? string.Empty;
            HeldFailure = device.HeldFailure;
            IsBusy = isBusy;
            HasNoLink = hasNoLink;
        }

        [RelayCommand]
        private Task ConnectAsync() => _connect(this);
    }
}

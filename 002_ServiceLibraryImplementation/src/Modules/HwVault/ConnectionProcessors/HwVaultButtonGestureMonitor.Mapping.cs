using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.DeviceStatus;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    sealed partial class HwVaultButtonGestureMonitor
    {
        /// <summary>
        /// The SDK's gesture as the message carries it; the two enums share their values.
        /// </summary>
        private static bool TryMap(ButtonGesture sdkGesture, out HwVaultButtonGesture gesture)
        {
            gesture = (HwVaultButtonGesture)sdkGesture;
            return Enum.IsDefined(gesture);
        }
    }
}

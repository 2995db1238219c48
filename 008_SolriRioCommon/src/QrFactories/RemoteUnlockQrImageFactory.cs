using SolriRio.Common.Workstation;
using SolriRio.Common.Utils;
using System.Security.Principal;
using SolriRio.Common.Utils.WorkstationHelper;

namespace SolriRio.Common.QrFactories
{
    public class RemoteUnlockQrImageFactory
    {
        static readonly int CP_ICON_QR_MARGIN = 0;
        public static readonly int CP_ICON_DIMENSION = 380;

        readonly IWorkstationInfoProvider _workstationInfoProvider;
        readonly QrImageFactory _qrBitmapFactory;

        /// <summary>
        /// A QrImageFactory can be supplied, for example a subclass that overrides EncodePng;
        /// otherwise a default one is created.
        /// </summary>
        public RemoteUnlockQrImageFactory(IWorkstationInfoProvider workstationInfoProvider, QrImageFactory? qrImageFactory = null)
        {
            _workstationInfoProvider = workstationInfoProvider;
            _qrBitmapFactory = qrImageFactory ?? new QrImageFactory();
        }

        public byte[] GenerateQrImageBytes(string serverAddress, string serverConnectionId, string clientId)
        {
            // Passed by ref, so any change reaches the url parameter, which is appended without
            // escaping.
            StringUtils.EnsureNotTrailingChar(ref serverAddress, "/");

            WorkstationInfo machineInfo = _workstationInfoProvider.GetWorkstationInfo();
            
            string url = "valvavan://authenticator/?" +
                $"action=u&" +
                $"wid={machineInfo.Id}&" +
                $"name={Uri.EscapeDataString(machineInfo.MachineName ?? string.Empty)}&" +
                $"url={serverAddress}&" +
                $"connectionId={serverConnectionId}&" +
                $"routingId={clientId}";

            return _qrBitmapFactory.GenerateQrImageBytes(url, CP_ICON_DIMENSION, CP_ICON_QR_MARGIN);
        }

        public byte[] GenerateBluetoothUnlockQrImageBytes(string clientId)
        {
            WorkstationInfo machineInfo = _workstationInfoProvider.GetWorkstationInfo();

            string url = "valvavan://authenticator/?" +
                $"action=ble-u&" +
                $"wid={machineInfo.Id}&" +
                $"name={Uri.EscapeDataString(machineInfo.MachineName ?? string.Empty)}&" +
                $"routingId={clientId}";

            return _qrBitmapFactory.GenerateQrImageBytes(url, CP_ICON_DIMENSION, CP_ICON_QR_MARGIN);
        }
    }
}

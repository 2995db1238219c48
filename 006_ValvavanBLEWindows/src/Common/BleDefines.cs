using System;

namespace Valvavan.BLE.Common
{
    /// <summary>
    /// Identifiers of the workstation's GATT service and of its one characteristic, which the phone
    /// reads (CanLogon), writes commands to and subscribes to for notifications.
    /// </summary>
    public static class BleDefines
    {
        /// <summary>
        /// 0x1234 on the Bluetooth base UUID, as the service library's first peripheral built it.
        /// </summary>
        public static readonly Guid ServiceUuid = new Guid("00001234-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// 0x1235 on the Bluetooth base UUID.
        /// </summary>
        public static readonly Guid CharacteristicUuid = new Guid("00001235-0000-1000-8000-00805F9B34FB");
    }
}

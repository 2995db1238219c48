using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Valvavan.VscManagement
{
    /// <summary>
    /// Windows' TPM virtual smart card manager (the COM server behind tpmvscmgr), and the cards'
    /// readers as Plug and Play devices ROOT\SMARTCARDREADER\nnnn.
    /// </summary>
    public sealed class VscManager : IVscManager
    {
        const string ReaderNamePrefix = "Microsoft Virtual Smart Card ";
        // VSC_DEFAULT_ADMIN_ALGORITHM_ID: 3DES with a 24-byte admin key.
        const byte AdminAlgorithmId = 0x82;
        static readonly Guid ClsidTpmVirtualSmartCardManager = new("16A18E86-7F6E-4C20-AD89-4FFC0DB7A96A");

        [ComImport, Guid("112B1DFF-D9DC-41F7-869F-D67FEE7CB591"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITpmVirtualSmartCardManager
        {
            void CreateVirtualSmartCard([MarshalAs(UnmanagedType.LPWStr)] string friendlyName, byte adminAlgId,
                [MarshalAs(UnmanagedType.LPArray)] byte[] adminKey, uint adminKeyLength,
                [MarshalAs(UnmanagedType.LPArray)] byte[]? adminKcv, uint adminKcvLength,
                [MarshalAs(UnmanagedType.LPArray)] byte[]? puk, uint pukLength,
                [MarshalAs(UnmanagedType.LPArray)] byte[] pin, uint pinLength,
                [MarshalAs(UnmanagedType.Bool)] bool generate, IntPtr statusCallback,
                [MarshalAs(UnmanagedType.LPWStr)] out string instanceId, [MarshalAs(UnmanagedType.Bool)] out bool needReboot);

            void DestroyVirtualSmartCard([MarshalAs(UnmanagedType.LPWStr)] string instanceId, IntPtr statusCallback,
                [MarshalAs(UnmanagedType.Bool)] out bool needReboot);
        }

        public IEnumerable<VscInfo> GetVscList()
        {
            using var searcher = new ManagementObjectSearcher(
                @"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'ROOT\\SMARTCARDREADER\\%'");
            using var devices = searcher.Get();
            return devices.Cast<ManagementBaseObject>()
                .Select(d => (string)d["DeviceID"])
                .Select(id => new VscInfo(id, ReaderNamePrefix + int.Parse(id[(id.LastIndexOf('\\') + 1)..])))
                .ToList();
        }

        public Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin)
        {
            return Task.Run(() =>
            {
                var manager = CreateManager();
                try
                {
                    // The card's file system is generated now; no admin key check value and no PUK.
                    manager.CreateVirtualSmartCard(vscName, AdminAlgorithmId, adminKey, (uint)adminKey.Length, null, 0, null, 0,
                        pin, (uint)pin.Length, true, IntPtr.Zero, out string instanceId, out bool needReboot);
                    return new CreateSmartcardOutput { VscInstanceId = instanceId, VscName = vscName, RebootRequired = needReboot };
                }
                finally
                {
                    Marshal.ReleaseComObject(manager);
                }
            });
        }

        public Task DeleteSmartcard(string vscInstanceId)
        {
            return Task.Run(() =>
            {
                var manager = CreateManager();
                try
                {
                    manager.DestroyVirtualSmartCard(vscInstanceId, IntPtr.Zero, out _);
                }
                finally
                {
                    Marshal.ReleaseComObject(manager);
                }
            });
        }

        static ITpmVirtualSmartCardManager CreateManager()
        {
            var type = Type.GetTypeFromCLSID(ClsidTpmVirtualSmartCardManager, throwOnError: true)!;
            return (ITpmVirtualSmartCardManager)Activator.CreateInstance(type)!;
        }
    }
}

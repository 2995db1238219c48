/*
 * Single-byte command codes grouped by range: general commands from 0x01, PIN, PUK, certificate
 * and profile commands from 0x10, and storage commands from 0x30.
 */
namespace Valvavan.SDK.ZALNELIO.Commands;

public static class Hk5CommandCode
{
    public const byte Wipe              = 0x01;
    public const byte GetDeviceInfo     = 0x02;
    public const byte Test              = 0x03;
    public const byte SyncTime          = 0x04;
    public const byte GetTotp           = 0x05;
    /// <summary>
    /// The PIN block is not contiguous: no code here uses 0x11 or 0x17.
    /// </summary>
    public const byte SetPin            = 0x10;
    public const byte EnterPin          = 0x12;
    public const byte Logout            = 0x13;
    public const byte UnlockPuk         = 0x14;
    public const byte GetCertificate    = 0x15;
    public const byte SignChallenge     = 0x16;
    public const byte SetDeviceProfile  = 0x18;
    public const byte StorageWrite      = 0x30;
    public const byte StorageRead       = 0x31;
    public const byte StorageDelete     = 0x32;
    public const byte StorageEnumerate  = 0x33;
}

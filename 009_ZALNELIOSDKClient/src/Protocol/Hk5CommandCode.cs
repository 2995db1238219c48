namespace ZALNELIO.SDK.Client.Protocol;

/// <summary>
/// Command byte sent on the wire with each request; values are fixed by the device protocol.
/// </summary>
public static class Hk5CommandCode
{
    public const byte Wipe              = 0x01;
    public const byte GetDeviceInfo     = 0x02;
    public const byte SyncTime          = 0x04;
    public const byte GetTotp           = 0x05;
    public const byte SetPin            = 0x10;
    /// <summary>
    /// CHANGE_PIN, BIND_SERVER and SERVER_COMMAND have no byte in the older command list; this SDK
    /// gives them 0x11 (the gap next to SET_PIN) and 0x20/0x21.
    /// </summary>
    public const byte ChangePin         = 0x11;
    public const byte EnterPin          = 0x12;
    public const byte UnlockPuk         = 0x14;
    /// <summary>GET_CERT, the byte the older command list gives it.</summary>
    public const byte GetCertificate    = 0x15;
    public const byte SetDeviceProfile  = 0x18;
    public const byte BindServer        = 0x20;
    public const byte ServerCommand     = 0x21;
    /// <summary>
    /// Storage commands use their own range starting at 0x30.
    /// </summary>
    public const byte StorageWrite      = 0x30;
    public const byte StorageRead       = 0x31;
    public const byte StorageDelete     = 0x32;
    public const byte StorageEnumerate  = 0x33;
}

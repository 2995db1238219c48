/*
 * Single-byte status codes for comparing against result bytes; general and credential errors sit
 * in one block, and storage errors sit in a separate block.
 */
namespace Valvavan.SDK.ZALNELIO.Auth;

public static class Hk5StatusCode
{
    /// <summary>
    /// Success is 0x01, not zero, so code that treats a zero byte as success would misread results.
    /// </summary>
    public const byte Ok                   = 0x01;
    public const byte ErrGeneral           = 0x02;
    public const byte ErrInvalidParam      = 0x03;
    public const byte ErrPinInvalid        = 0x04;
    public const byte ErrPinBlocked        = 0x05;
    public const byte ErrPinAuthBlocked    = 0x06;
    public const byte ErrNotProvisioned    = 0x07;
    public const byte ErrPukNotSet         = 0x08;
    public const byte ErrPukInvalid        = 0x09;
    public const byte ErrPukBlocked        = 0x0A;
    public const byte ErrInvalidCommand    = 0x0B;
    public const byte ErrCrc               = 0x0C;
    public const byte ErrInvalidState      = 0x0D;
    public const byte ErrNoCertificate     = 0x0E;
    public const byte ErrCrypto            = 0x0F;
    /// <summary>
    /// Ends the general block at 0x10; storage errors begin at 0x40, so a range check on the byte
    /// can tell the two groups apart.
    /// </summary>
    public const byte ErrNotAuthenticated  = 0x10;

    // Storage-sub-errors
    public const byte ErrStorageTableNotFound  = 0x40;
    public const byte ErrStorageRecordNotFound = 0x41;
    public const byte ErrStorageValueTooBig    = 0x42;
    public const byte ErrStorageFull           = 0x43;
    public const byte ErrStorageIo             = 0x44;
}

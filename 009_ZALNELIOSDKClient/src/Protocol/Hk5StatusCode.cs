namespace ZALNELIO.SDK.Client.Protocol;

/// <summary>
/// ZALNELIO protocol status codes for device-to-host responses.
/// </summary>
public static class Hk5StatusCode
{
	/// <summary>Operation completed successfully.</summary>
	public const byte Ok = 1;

	/// <summary>General error condition.</summary>
	public const byte ErrGeneral = 2;

	/// <summary>Invalid parameter in request.</summary>
	public const byte ErrInvalidParam = 3;

	/// <summary>PIN verification failed (wrong PIN).</summary>
	public const byte ErrPinInvalid = 4;

	/// <summary>PIN blocked due to too many failed attempts.</summary>
	public const byte ErrPinBlocked = 5;

	/// <summary>Authentication blocked due to repeated failures.</summary>
	public const byte ErrPinAuthBlocked = 6;

	/// <summary>Device not provisioned (no certificate or keys).</summary>
	public const byte ErrNotProvisioned = 7;

	/// <summary>PUK not set for unblocking PIN.</summary>
	public const byte ErrPukNotSet = 8;

	/// <summary>PUK secret is invalid.</summary>
	public const byte ErrPukInvalid = 9;

	/// <summary>PUK is blocked due to failed attempts.</summary>
	public const byte ErrPukBlocked = 10;

	/// <summary>Invalid or unknown command.</summary>
	public const byte ErrInvalidCommand = 11;

	/// <summary>CRC verification failed.</summary>
	public const byte ErrCrc = 12;

	/// <summary>Operation not allowed in current state.</summary>
	public const byte ErrInvalidState = 13;

	/// <summary>No certificate available.</summary>
	public const byte ErrNoCertificate = 14;

	/// <summary>Cryptographic operation failed.</summary>
	public const byte ErrCrypto = 15;

	/// <summary>Not authenticated - PIN verification required.</summary>
	public const byte ErrNotAuthenticated = 16;

	/// <summary>Operation timed out - user did not respond in time.</summary>
	public const byte ErrPinTimeout = 18;

	/// <summary>PIN change required before continuing.</summary>
	public const byte ErrPinChangeRequired = 19;

	/// <summary>Storage table not found.</summary>
	public const byte ErrStorageTableNotFound = 64;

	/// <summary>Storage record not found.</summary>
	public const byte ErrStorageRecordNotFound = 65;

	/// <summary>Storage value exceeds maximum size.</summary>
	public const byte ErrStorageValueTooBig = 66;

	/// <summary>Storage table is full.</summary>
	public const byte ErrStorageFull = 67;

	/// <summary>Storage I/O or internal error.</summary>
	public const byte ErrStorageIo = 68;
}

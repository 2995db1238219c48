using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Common.PasswordManager;

/// <summary>
/// One account's serialized item on the device: its record id plus the packed record bytes.
/// </summary>
public sealed record AccountStorageRecord(ushort RecordId, byte[] Value);

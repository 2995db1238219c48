namespace ZALNELIO.SDK.Client.Commands.Model.Storage;

/// <summary>
/// STORAGE_WRITE reply (<c>[record_id:u16 LE][created:u8]</c>): the record written (the device picks a
/// free id for record id 0) and whether it is new.
/// </summary>
public sealed record StorageWriteReply(ushort RecordId, bool IsCreated);

public sealed record StorageRecord(ushort RecordId, byte[] Value);

/// <summary>
/// STORAGE_ENUMERATE reply (<c>[counter:u64 LE]</c> then per record <c>[record_id:u16 LE][len:u16 LE][value]</c>):
/// one page of records after the start id, and the device's storage change counter.
/// </summary>
public sealed record StorageEnumerateReply(IReadOnlyList<StorageRecord> Records, ulong Counter);

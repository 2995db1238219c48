using System;

namespace ZALNELIO.SDK.Client.Commands.Model.Storage;

/// <summary>
/// Parameters for a write to the device's non-volatile record storage
/// (HKR.md §3.11): one record, addressed by table and table-local id.
/// <see cref="Data"/> is the raw record value the handler stores verbatim.
/// </summary>
public sealed class StorageWriteRequest
{
    /// <summary>Gets the target table.</summary>
    public byte TableId { get; }
    /// <summary>Gets the table-local record id.</summary>
    public ushort RecordId { get; }
    /// <summary>Gets the raw record value stored verbatim.</summary>
    public byte[] Data { get; }

    /// <summary>Initializes a new instance of the <see
    /// cref="StorageWriteRequest"/> class.</summary>
    /// <param name="tableId">Target table.</param>
    /// <param name="recordId">Table-local record id.</param>
    /// <param name="data">Raw record value; must be non-empty.</param>
    public StorageWriteRequest(byte tableId, ushort recordId, byte[] data)
    {
        // Null and empty are rejected separately so each failure names its own exception type; an
        // empty write never reaches the device.
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (data.Length == 0)
        {
            throw new ArgumentException("Storage write payload must not be empty.", nameof(data));
        }

        TableId = tableId;
        RecordId = recordId;
        // The caller's array is stored without copying, so changes the caller makes after
        // construction alter the stored record value.
        Data = data;
    }
}

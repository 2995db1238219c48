namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

/// <summary>
/// This message is being sent by a service to inform the local vendor operator about PIN and VscName.
/// </summary>
internal sealed class SaveVscAuthCredentialsMessage
{
    public string RecipientId { get; set; }
    public string VscName { get; }
    public string Pin { get; }
    /// <summary>
    /// A single character that identifies the offline data set saved together with the pin.
    /// </summary>
    public char OfflineId { get; }

    public SaveVscAuthCredentialsMessage(string recipientId, string vscName, string pin, char offlineId)
    {
        RecipientId = recipientId;
        VscName = vscName;
        Pin = pin;
        OfflineId = offlineId;
    }
}

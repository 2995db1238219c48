/*
 * Envelope holding a sender id, a JSON payload and the payload's full type name.
 */
namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    public record TransferDataObject(string SenderId, string SerializedData, string DataType);
}

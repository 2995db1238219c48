using System.Text.Json;

namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    internal static class TransferDataObjectFactoryMethod
    {
        /// <summary>
        /// Wraps a shared message for the server: its JSON and its full type name, which is what
        /// the receiving side dispatches on.
        /// </summary>
        public static TransferDataObject GetTransferDataObject(object obj, string? senderId)
        {
            return new TransferDataObject(senderId ?? string.Empty, JsonSerializer.Serialize(obj, obj.GetType()), obj.GetType().FullName!);
        }
    }
}

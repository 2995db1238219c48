/*
 * Handles one TransferDataObject received over server messaging; the returned task completes once
 * the handling ends.
 */
using System.Threading.Tasks;
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;

namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    internal interface IServerMessagesHandler
    {
        Task Handle(TransferDataObject obj);
    }
}

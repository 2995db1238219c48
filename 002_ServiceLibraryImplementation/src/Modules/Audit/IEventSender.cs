/*
 * Contract for delivering stored audit events, either by periodic sending or by a flush on demand.
 */
namespace ServiceLibrary.Implementation.Modules.Audit;

internal interface IEventSender
{
    void Start();
    Task FlushAsync();
}

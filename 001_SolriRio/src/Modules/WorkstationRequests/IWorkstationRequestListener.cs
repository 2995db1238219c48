namespace SolriRio.Modules.WorkstationRequests;

public interface IWorkstationRequestListener
{
    /// <summary>
    /// Must run before the service's lock and screen requests are handled.
    /// </summary>
    Task InitializeAsync();
}

namespace SolriRio.Interop;

public interface IProcessTokenIntegrity
{
    /// <summary>
    /// Null means the state could not be read, not that the token is in a default state.
    /// </summary>
    ProcessTokenState? TryReadState();

    ProcessTokenState? TryReadState(int processId);
}

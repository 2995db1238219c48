using Microsoft.Win32.SafeHandles;

namespace SolriRio.Interop;

public interface IProcessTokenIntegrity
{
    /// <summary>
    /// Null means the state could not be read, not that the token is in a default state.
    /// </summary>
    ProcessTokenState? TryReadState();

    ProcessTokenState? TryReadState(int processId);

    /// <summary>
    /// A copy of the process token for impersonation, at the given integrity level; null when it
    /// could not be made.
    /// </summary>
    SafeAccessTokenHandle? TryCreateLoweredCopy(uint integrityLevel);

    /// <summary>
    /// Runs <paramref name="call"/> on the calling thread while it impersonates <paramref name="token"/>.
    /// </summary>
    T RunImpersonated<T>(SafeAccessTokenHandle token, Func<T> call);
}

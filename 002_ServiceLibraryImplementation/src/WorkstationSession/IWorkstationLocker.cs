/*
 * Asynchronously requests a workstation lock; the attribute marks it as needing Windows 10 build
 * 17763 or later.
 */
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    [SupportedOSPlatform("windows10.0.17763.0")]
    public interface IWorkstationLocker
    {
        Task RequestLockAsync();
    }
}

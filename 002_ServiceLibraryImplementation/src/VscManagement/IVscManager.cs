using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.VscManagement
{
    /// <summary>
    /// The machine's TPM virtual smart cards. Failures of the card manager surface as COMException.
    /// </summary>
    public interface IVscManager
    {
        IEnumerable<VscInfo> GetVscList();
        Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin);
        Task DeleteSmartcard(string vscInstanceId);
    }

    /// <summary>A virtual smart card: its device instance id and the name of its reader.</summary>
    public sealed record VscInfo(string DeviceId, string ReaderName);

    public sealed class CreateSmartcardOutput
    {
        public required string VscInstanceId { get; init; }
        public required string VscName { get; init; }
        /// <summary>The card exists only after a restart.</summary>
        public bool RebootRequired { get; init; }
    }
}

/*
 * Carries the two service flags across a data-contract boundary. The copying constructor fills
 * them from any IServiceProperties through CopyTo, which copies each public property the interface
 * declares.
 */
using System.Runtime.Serialization;

namespace SolriRio.Common.Modules.ServiceProperties
{
    /// <summary>
    /// Service properties data transfer object
    /// </summary>
    [DataContract]
    public sealed class ServicePropertiesDTO : IServiceProperties
    {
        public ServicePropertiesDTO()
        {}

        public ServicePropertiesDTO(IServiceProperties other)
        {
            other.CopyTo(this);
        }

        [DataMember]
        public bool PLALimitReached { get; set; }

        [DataMember]
        public bool TpmEnabled { get; set; }
    }
}

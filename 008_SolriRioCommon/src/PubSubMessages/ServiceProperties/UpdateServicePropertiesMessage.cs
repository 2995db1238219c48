/*
 * Carries a ServicePropertiesDTO built from an IServiceProperties. The parameterless constructor
 * leaves ServiceProperties null, to be assigned later through its public setter.
 */
using SolriRio.Common.Modules.ServiceProperties;

namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public sealed class UpdateServicePropertiesMessage
    {
        public ServicePropertiesDTO ServiceProperties { get; set; }

        public UpdateServicePropertiesMessage() { }

        public UpdateServicePropertiesMessage(IServiceProperties serviceProperties)
        {
            ServiceProperties = new ServicePropertiesDTO(serviceProperties);
        }
    }
}

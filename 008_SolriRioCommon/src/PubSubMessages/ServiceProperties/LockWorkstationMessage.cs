/*
 * Parameterless message whose type alone asks for the workstation to be locked.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public class LockWorkstationMessage
    {
        public LockWorkstationMessage()
        {
        }
    }
}

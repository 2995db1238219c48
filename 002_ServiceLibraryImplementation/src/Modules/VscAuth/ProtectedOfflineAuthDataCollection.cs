/*
 * Serializable list of protected entries, one per counter, that OfflineAuthDataManager writes to
 * and reads from a file. The constructor starts Items as an empty list rather than null.
 */
using System.Collections.Generic;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    [System.Serializable]
    internal sealed class ProtectedOfflineAuthDataCollection
    {
        public List<ProtectedOfflineAuthDataEntry> Items { get; set; }

        public ProtectedOfflineAuthDataCollection()
        {
            Items = new System.Collections.Generic.List<ProtectedOfflineAuthDataEntry>();
        }
    }
}

/*
 * Wraps one name string, fixed at construction and read-only afterward; null is stored as given.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class NameChangedMessage
    {
        public string Name { get; }

        public NameChangedMessage(string name)
        {
            Name = name;
        }
    }
}

using System.Text.Json.Serialization;

namespace ServiceLibrary.Implementation.ServerCommunication.Models
{
    /// <summary>
    /// The device profile a sync_profile or bind task carries as JSON in its Data; a field left out
    /// is not changed on the vault.
    /// </summary>
    public sealed class HardwareVaultProfilePayload
    {
        [JsonPropertyName("pinMinLen")]
        public byte? PinMinLen { get; set; }

        [JsonPropertyName("sessionTimeoutSec")]
        public ushort? SessionTimeoutSec { get; set; }

        [JsonPropertyName("sessionTimeoutType")]
        public byte? SessionTimeoutType { get; set; }
    }
}

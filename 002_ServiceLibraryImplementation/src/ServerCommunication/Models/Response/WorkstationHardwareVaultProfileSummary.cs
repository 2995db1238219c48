/*
 * Holds proximity lock and unlock settings deserialized from JSON with System.Text.Json; each
 * property binds to its attribute's key, and keys missing from the payload leave false or 0.
 */
using System.Text.Json.Serialization;

namespace ServiceLibrary.Implementation.ServerCommunication.Models.Response
{
    public sealed class WorkstationHardwareVaultProfileSummary
    {
        [JsonPropertyName("enableProximityLock")]
        public bool EnableProximityLock { get; set; }

        [JsonPropertyName("proximityLockDistance")]
        public int ProximityLockDistance { get; set; }

        [JsonPropertyName("proximityLockDelay")]
        public int ProximityLockDelay { get; set; }

        [JsonPropertyName("enableProximityUnlock")]
        public bool EnableProximityUnlock { get; set; }

        /// <summary>
        /// Bound to "proximityUnlockDistance", unlike the other profile's "unlockDistance" key.
        /// </summary>
        [JsonPropertyName("proximityUnlockDistance")]
        public int ProximityUnlockDistance { get; set; }
    }
}

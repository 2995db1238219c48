/*
 * Holds proximity settings deserialized from JSON, shaped like the other profile summary but with
 * no unlock enable flag; missing keys stay false or 0.
 */
using System.Text.Json.Serialization;

namespace ServiceLibrary.Implementation.ServerCommunication.Models.Response
{
    public sealed class WorkstationValvavanAuthenticatorProfileSummary
    {
        [JsonPropertyName("enableProximityLock")]
        public bool EnableProximityLock { get; set; }

        [JsonPropertyName("proximityLockDistance")]
        public int ProximityLockDistance { get; set; }

        [JsonPropertyName("proximityLockDelay")]
        public int ProximityLockDelay { get; set; }

        /// <summary>
        /// Reads the plain "unlockDistance" key, not "proximityUnlockDistance".
        /// </summary>
        [JsonPropertyName("unlockDistance")]
        public int UnlockDistance { get; set; }
    }
}

/*
 * Audit event payload whose JsonPropertyName attributes fix each camelCase key whatever the
 * serializer naming policy. Required strings default to empty, while VaultName and VaultKind stay
 * null unless set.
 */
using System.Text.Json.Serialization;

namespace SolriRio.Common.Audit;

public class WorkstationEventRequest
{
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = string.Empty;

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("eventTrigger")]
    public string EventTrigger { get; set; } = string.Empty;

    [JsonPropertyName("userSession")]
    public string UserSession { get; set; } = string.Empty;

    [JsonPropertyName("vaultName")]
    public string? VaultName { get; set; }

    [JsonPropertyName("vaultKind")]
    public string? VaultKind { get; set; }
}

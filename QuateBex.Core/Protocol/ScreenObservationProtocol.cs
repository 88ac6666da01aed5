using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// /resolve-observe-screen. A silent vision-only pass over the latest screenshot that
// answers "what is the screen and what is its visible state".
public sealed class ScreenObservationRequest
{
    [JsonPropertyName("trace_id")] public required string TraceId { get; init; }
    // Base64-encoded bytes of the image.
    [JsonPropertyName("screenshot")] public required string ScreenshotBase64 { get; init; }
    [JsonPropertyName("media_type")] public string MediaType { get; init; } = "image/jpeg";
    // What surface the user is in (e.g. "admin console"), so the observation reads
    // strip/menu/panel controls correctly.
    [JsonPropertyName("active_page")] public string ActivePage { get; init; } = "";
    // Latest user utterance — focuses the observation on what the user is pointing at.
    [JsonPropertyName("user_message")] public required string UserMessage { get; init; }
}

// One compressed description of the screen, or null when there is nothing worth saying.
public sealed class ScreenObservationResponse
{
    [JsonPropertyName("observation")] public string? Observation { get; init; }
}

using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// One streamed speech synthesis call. Optional — without it the client speaks with
// the device's built-in voice.
public sealed class TtsRequest
{
    [JsonPropertyName("text")] public required string Text { get; init; }
    [JsonPropertyName("voiceId")] public string? VoiceId { get; init; }
}

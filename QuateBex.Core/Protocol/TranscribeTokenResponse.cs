using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// Voice input: a short-lived token for the provider's realtime STT so the
// device streams PCM audio directly. The client never sees the API key.
public sealed class TranscribeTokenResponse
{
    [JsonPropertyName("token")] public string? Token { get; init; }
}

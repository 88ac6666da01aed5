#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuateBex.Core.Protocol
{
    /// <summary>
    /// Source-generated JSON context for the protocol types we serialize at
    /// runtime, so serialization works without reflection-based code generation.
    /// </summary>
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false)]
    [JsonSerializable(typeof(TurnRequest))]
    [JsonSerializable(typeof(TurnResponse))]
    [JsonSerializable(typeof(PointKeywordRequest))]
    [JsonSerializable(typeof(PointKeywordResponse))]
    [JsonSerializable(typeof(ScreenObservationRequest))]
    [JsonSerializable(typeof(ScreenObservationResponse))]
    [JsonSerializable(typeof(IntermediateSayRequest))]
    [JsonSerializable(typeof(IntermediateSayResponse))]
    [JsonSerializable(typeof(TtsRequest))]
    [JsonSerializable(typeof(TranscribeTokenResponse))]
    [JsonSerializable(typeof(VisualFallbackResult))]
    [JsonSerializable(typeof(JsonElement))]
    public sealed partial class QuateBexJsonContext : JsonSerializerContext
    {
    }
}

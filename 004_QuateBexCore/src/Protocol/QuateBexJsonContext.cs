using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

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
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
public sealed partial class QuateBexJsonContext : JsonSerializerContext
{
}

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Protocol;

[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
public sealed partial class QuateBexJsonContext : JsonSerializerContext;

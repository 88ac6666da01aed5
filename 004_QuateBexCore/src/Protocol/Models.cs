using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

public sealed record NormalizedPoint(
    [property: JsonPropertyName("nx")] double NormalizedX,
    [property: JsonPropertyName("ny")] double NormalizedY);

public sealed record NormalizedBox(
    [property: JsonPropertyName("nx")] double NormalizedX,
    [property: JsonPropertyName("ny")] double NormalizedY,
    [property: JsonPropertyName("nw")] double NormalizedWidth,
    [property: JsonPropertyName("nh")] double NormalizedHeight);

public sealed record PointCandidate(
    NormalizedPoint Point,
    double? Confidence,
    string? Label);

public sealed record MemoryOp(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("goal")] string Goal,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("craftGoal")] bool? CraftGoal,
    [property: JsonPropertyName("craftKind")] string? CraftKind,
    [property: JsonPropertyName("doneWhen")] string? DoneWhen,
    [property: JsonPropertyName("look")] string? Look,
    [property: JsonPropertyName("moves")] IReadOnlyList<string>? Moves,
    [property: JsonPropertyName("doneThrough")] int? DoneThrough,
    [property: JsonPropertyName("done")] IReadOnlyList<string>? Done);

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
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
public sealed partial class QuateBexJsonContext : JsonSerializerContext;

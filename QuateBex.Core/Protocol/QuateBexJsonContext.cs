/*
 * Gives System.Text.Json compile-time serialization metadata for the assistant's protocol
 * messages, so they can be read and written without runtime reflection. Each JsonSerializable
 * attribute has the source generator emit type info for one request or response type. JsonElement
 * is included so raw, untyped JSON fragments can go through the same context. The class body is
 * empty because the generator fills in the partial class, and callers hand this context or its
 * generated type-info properties to JsonSerializer.
 */
using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

/// <summary>
/// Source-generated JSON context for the protocol types we serialize at
/// runtime, so serialization works without reflection-based code generation.
/// </summary>
// Only properties whose value is null are skipped when writing; empty strings, zero numbers
// and empty collections are still emitted. With indentation off, each message serializes to a
// single line with no extra whitespace.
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

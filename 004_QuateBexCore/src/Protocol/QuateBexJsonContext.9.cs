/*
 * Gives System.Text.Json compile-time serialization metadata for the assistant's protocol
 * messages, so they can be read and written without runtime reflection. Each JsonSerializable
 * attribute has the source generator emit type info for one request or response type. JsonElement
 * is included so raw, untyped JSON fragments can go through the same context. The class body is
 * empty because the generator fills in the partial class, and callers hand this context or its
 * generated type-info properties to JsonSerializer.
 */
namespace QuateBex.Core.Protocol
{
    // Only properties whose value is null are skipped when writing; empty strings, zero numbers
    // and empty collections are still emitted. With indentation off, each message serializes to a
    // single line with no extra whitespace.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.TurnRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.TurnResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.PointKeywordRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.PointKeywordResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.ScreenObservationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.ScreenObservationResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.IntermediateSayRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.IntermediateSayResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.TtsRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.TranscribeTokenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QuateBex.Core.Protocol.VisualFallbackResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    public sealed partial class QuateBexJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}

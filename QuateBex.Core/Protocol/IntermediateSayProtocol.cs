using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// One short intermediate narration line. Stateless, text-only, no screenshot.
public sealed class IntermediateSayRequest
{
    [JsonPropertyName("user_message")] public required string UserMessage { get; init; }
    // "speech" when the line was emitted for committed voice text, "typed" otherwise.
    [JsonPropertyName("input_kind")] public string InputKind { get; init; } = "typed";
    [JsonPropertyName("goal")] public string Goal { get; init; } = "";
    [JsonPropertyName("active_page")] public string ActivePage { get; init; } = "";
}

public sealed class IntermediateSayResponse
{
    // The exact spoken line, or null when there is nothing safe to say.
    [JsonPropertyName("say")] public string? Say { get; init; }
}

using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// Keyword prepass: which of the harvested control labels the user message names.
public sealed class PointKeywordRequest
{
    [JsonPropertyName("trace_id")] public required string TraceId { get; init; }
    [JsonPropertyName("user_message")] public required string UserMessage { get; init; }
    // Prior turns as "role: text" lines.
    [JsonPropertyName("recent_context")] public IReadOnlyList<string> RecentContext { get; init; } = [];
    [JsonPropertyName("candidate_labels")] public IReadOnlyList<string> CandidateLabels { get; init; } = [];
}

/*
 * Deserialized shape of a keyword-point reply; every property is nullable, so any field the JSON
 * omits stays null and readers must check each one.
 */
using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// Deterministic keyword-point response.
public sealed class PointKeywordResponse
{
    [JsonPropertyName("keywords")] public IReadOnlyList<string>? Keywords { get; init; }
    [JsonPropertyName("kinds")] public IReadOnlyList<string>? Kinds { get; init; }
    /// <summary>
    /// Nullable bool, so a missing flag stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("selectedOnly")] public bool? SelectedOnly { get; init; }
    [JsonPropertyName("skillIDs")] public IReadOnlyList<string>? SkillIds { get; init; }
    [JsonPropertyName("visualFallbackTarget")] public string? VisualFallbackTarget { get; init; }
    [JsonPropertyName("conversationStuck")] public bool? ConversationStuck { get; init; }
}

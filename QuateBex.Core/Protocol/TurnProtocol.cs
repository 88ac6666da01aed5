using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

// One agent-loop turn: screenshot + user message -> guide/observe + one render cue + memory op.
public sealed class TurnRequest
{
    [JsonPropertyName("trace_id")] public required string TraceId { get; init; }

    // Base64-encoded JPEG bytes of the screenshot.
    [JsonPropertyName("screenshot")] public required string ScreenshotBase64 { get; init; }

    [JsonPropertyName("media_type")] public string MediaType { get; init; } = "image/jpeg";

    // Screenshot coordinate space — the cue's x/y must be expressed in this space.
    [JsonPropertyName("display_width")] public required int DisplayWidthInPixels { get; init; }
    [JsonPropertyName("display_height")] public required int DisplayHeightInPixels { get; init; }

    [JsonPropertyName("platform")] public string Platform { get; init; } = "windows";

    [JsonPropertyName("pointing_mode")] public string PointingMode { get; init; } = "default";

    [JsonPropertyName("response_presentation")] public string ResponsePresentation { get; init; } = "";

    [JsonPropertyName("completion_signal")] public string CompletionSignal { get; init; } = "";

    [JsonPropertyName("user_message")] public required string UserMessage { get; init; }

    // "text" or "voice".
    [JsonPropertyName("input_source")] public required string InputSource { get; init; }

    [JsonPropertyName("force_web_grounding")] public bool? ForceWebGrounding { get; init; }

    // Voice only: the screenshot taken when listening began, in the same coordinate space
    // as the live screenshot.
    [JsonPropertyName("previous_screenshot")] public string? PreviousScreenshotBase64 { get; init; }
    [JsonPropertyName("previous_screenshot_media_type")] public string? PreviousScreenshotMediaType { get; init; }

    [JsonPropertyName("point_candidates")] public IReadOnlyList<PointCandidate>? PointCandidates { get; init; }

    // Screenshot with numeric labels drawn over the candidate bounds.
    [JsonPropertyName("annotated_screenshot")] public string? AnnotatedScreenshotBase64 { get; init; }
    [JsonPropertyName("annotated_media_type")] public string? AnnotatedMediaType { get; init; }

    // Controls already active at this turn's baseline.
    [JsonPropertyName("already_active_control_labels")] public IReadOnlyList<string>? AlreadyActiveControlLabels { get; init; }

    [JsonPropertyName("offscreen_scroll_advisory")] public IReadOnlyList<string>? OffscreenScrollAdvisory { get; init; }

    [JsonPropertyName("selected_skill_ids")] public IReadOnlyList<string>? SelectedSkillIds { get; init; }
    // The model's final Observe line from the previous visual turn (raw,
    // before any Observe bridge wrapper). Lets `continue` / short confirmations
    // ("ok", "done") pick up a numbered step list the model announced.
    [JsonPropertyName("previous_observe")] public string? PreviousObserve { get; init; }

    [JsonPropertyName("screen_observation")] public string? ScreenObservation { get; init; }

    [JsonPropertyName("fallback_screenshot")] public string? FallbackScreenshotBase64 { get; init; }
    [JsonPropertyName("fallback_media_type")] public string? FallbackMediaType { get; init; }
    [JsonPropertyName("fallback_display_width")] public int? FallbackDisplayWidthInPixels { get; init; }
    [JsonPropertyName("fallback_display_height")] public int? FallbackDisplayHeightInPixels { get; init; }

    // Which model answered the attached fallback screenshot, so the agent can
    // report its identity when asked.
    [JsonPropertyName("visual_fallback_provider")] public string? VisualFallbackProvider { get; init; }
    [JsonPropertyName("visual_fallback_model")] public string? VisualFallbackModel { get; init; }

    // Client-side phase timings in milliseconds.
    [JsonPropertyName("client_timings")] public IReadOnlyDictionary<string, double>? ClientTimings { get; init; }

    // Defaults to true when absent.
    [JsonPropertyName("supports_research_handoff")] public bool SupportsResearchHandoff { get; init; } = true;

    // Defaults to true when absent.
    [JsonPropertyName("supports_deferred_fallback")] public bool SupportsDeferredFallback { get; init; } = true;

    [JsonPropertyName("recent_context")] public IReadOnlyList<RecentContextTurn> RecentContext { get; init; } = [];

    [JsonPropertyName("memory_hypothesis")] public IReadOnlyDictionary<string, object> MemoryHypothesis { get; init; } = new Dictionary<string, object>();

    // Pre-LLM evidence from the user's current screenshot/AX state.
    [JsonPropertyName("local_evidence")] public IReadOnlyDictionary<string, object> LocalEvidence { get; init; } = new Dictionary<string, object>();

    [JsonPropertyName("prepass_stuck_signal")] public bool? PrepassStuckSignal { get; init; }
}

public sealed class RecentContextTurn
{
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("text")] public required string Text { get; init; }
}

public sealed class PointCandidate
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("visualID")] public required string VisualId { get; init; }
    [JsonPropertyName("label")] public required string Label { get; init; }
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("description")] public required string Description { get; init; }
    [JsonPropertyName("bbox")] public required IReadOnlyList<int> BoundingBox { get; init; }
    [JsonPropertyName("center")] public required IReadOnlyList<int> Center { get; init; }
    [JsonPropertyName("selected")] public bool? Selected { get; init; }
    [JsonPropertyName("value")] public string? Value { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; } = "ax_group";
    [JsonPropertyName("path")] public IReadOnlyList<string> Path { get; init; } = [];
    [JsonPropertyName("canonicalHypotheses")] public IReadOnlyList<string> CanonicalHypotheses { get; init; } = [];
    [JsonPropertyName("falseFriendWarnings")] public IReadOnlyList<string> FalseFriendWarnings { get; init; } = [];
    [JsonPropertyName("ownerPanelID")] public string OwnerPanelId { get; init; } = "";
    [JsonPropertyName("ownerConfidence")] public string OwnerConfidence { get; init; } = "";
    [JsonPropertyName("ownerEvidence")] public string OwnerEvidence { get; init; } = "";
}

using System.Text.Json.Serialization;

namespace QuateBex.Core.Protocol;

public sealed class TurnResponse
{
    // Server trace id, echoed so a later resolve request quotes the same trace.
    [JsonPropertyName("resolveTurnTraceID")] public string? ResolveTurnTraceId { get; init; }

    // Spoken response. Null when the agent wants no spoken line.
    [JsonPropertyName("say")] public string? Say { get; init; }

    // Relayed model Observe text.
    [JsonPropertyName("observe")] public string? Observe { get; init; }

    [JsonPropertyName("cue")] public RenderCue? Cue { get; init; }

    // Server-resolved screenshot coordinates for a label or visual fallback cue.
    // Null when there is no grounded point.
    [JsonPropertyName("resolvedCue")] public ResolvedCue? ResolvedCue { get; init; }
    [JsonPropertyName("memory")] public MemoryOp? Memory { get; init; }

    [JsonPropertyName("investigation")] public InvestigationOp? Investigation { get; init; }

    [JsonPropertyName("researchHandoff")] public ResearchHandoff? ResearchHandoff { get; init; }
}

public sealed class RenderCue
{
    // "label" | "location" | "point" | "bearing" | "spatial_relation" | "drag" | "scroll" | "sequence" | "none"
    [JsonPropertyName("kind")] public string? Kind { get; init; }

    [JsonPropertyName("candidateID")] public string? CandidateId { get; init; }

    [JsonPropertyName("label")] public string? Label { get; init; }

    // Screenshot coordinate space.
    [JsonPropertyName("target")] public string? Target { get; init; }

    // scroll — "up" | "down"
    [JsonPropertyName("direction")] public string? Direction { get; init; }

    [JsonPropertyName("magnitude")] public double? Magnitude { get; init; }

    // sequence — ordered steps.
    [JsonPropertyName("steps")] public IReadOnlyList<SequenceStepCue>? Steps { get; init; }
}

public sealed class SequenceStepCue
{
    // "click" | "type"
    [JsonPropertyName("action")] public string? Action { get; init; }

    [JsonPropertyName("candidateID")] public string? CandidateId { get; init; }

    // Screenshot coordinate space.
    [JsonPropertyName("target")] public string? Target { get; init; }

    [JsonPropertyName("from")] public string? From { get; init; }

    [JsonPropertyName("to")] public string? To { get; init; }

    // Narration spoken when THIS step becomes current.
    [JsonPropertyName("say")] public string? Say { get; init; }

    [JsonPropertyName("persist")] public bool? Persist { get; init; }

    [JsonPropertyName("delayAfterMs")] public int? DelayAfterMs { get; init; }

    // "time" | "confirm"
    [JsonPropertyName("advanceMode")] public string? AdvanceMode { get; init; }
}

public sealed class ResolvedCue
{
    [JsonPropertyName("kind")] public string? Kind { get; init; }

    [JsonPropertyName("status")] public string? Status { get; init; }

    // Echo of the requested candidate id for label cues.
    [JsonPropertyName("requestedCandidateID")] public string? RequestedCandidateId { get; init; }

    // Label cues only: whether the requested candidate was present in
    // point_candidates.
    [JsonPropertyName("candidateFound")] public bool? CandidateFound { get; init; }

    [JsonPropertyName("visualFallback")] public VisualFallbackResult? VisualFallback { get; init; }

    [JsonPropertyName("sequenceSteps")] public IReadOnlyList<ResolvedSequenceStep>? SequenceSteps { get; init; }
}

public sealed class VisualFallbackResult
{
    // Grounded (point or target resolved from the attached fallback screenshot)?
    [JsonPropertyName("found")] public bool Found { get; init; }

    [JsonPropertyName("deferred")] public bool? Deferred { get; init; }

    [JsonPropertyName("request")] public System.Text.Json.JsonElement? Request { get; init; }

    // The requested visual target kind.
    [JsonPropertyName("targetKind")] public string? TargetKind { get; init; }

    // Model-returned readable label.
    [JsonPropertyName("label")] public string? Label { get; init; }

    // Normalized polygon/bbox of the resolved area.
    [JsonPropertyName("polygon")] public IReadOnlyList<NormalizedPoint>? Polygon { get; init; }
    [JsonPropertyName("bbox")] public NormalizedBox? BoundingBox { get; init; }

    // Region center, normalized against the fallback screenshot dimensions.
    [JsonPropertyName("point")] public NormalizedPoint? Point { get; init; }

    // Drag only: both endpoints.
    [JsonPropertyName("drag")] public DragEndpoints? Drag { get; init; }
    [JsonPropertyName("confidence")] public double? Confidence { get; init; }

    [JsonPropertyName("allowedForClick")] public bool? AllowedForClick { get; init; }
    [JsonPropertyName("failClosedReason")] public string? FailClosedReason { get; init; }
}

public sealed class NormalizedPoint
{
    [JsonPropertyName("nx")] public double NormalizedX { get; init; }
    [JsonPropertyName("ny")] public double NormalizedY { get; init; }
}

public sealed class NormalizedBox
{
    [JsonPropertyName("nx")] public double NormalizedX { get; init; }
    [JsonPropertyName("ny")] public double NormalizedY { get; init; }
    [JsonPropertyName("nw")] public double NormalizedWidth { get; init; }
    [JsonPropertyName("nh")] public double NormalizedHeight { get; init; }
}

public sealed class DragEndpoints
{
    [JsonPropertyName("origin")] public VisualFallbackResult? Origin { get; init; }
    [JsonPropertyName("destination")] public VisualFallbackResult? Destination { get; init; }
}

public sealed class ResolvedSequenceStep
{
    [JsonPropertyName("index")] public int? Index { get; init; }

    [JsonPropertyName("action")] public string? Action { get; init; }

    [JsonPropertyName("candidateID")] public string? CandidateId { get; init; }

    [JsonPropertyName("target")] public string? Target { get; init; }

    [JsonPropertyName("say")] public string? Say { get; init; }

    [JsonPropertyName("persist")] public bool? Persist { get; init; }

    [JsonPropertyName("delayAfterMs")] public int? DelayAfterMs { get; init; }

    // "time" | "confirm"
    [JsonPropertyName("advanceMode")] public string? AdvanceMode { get; init; }

    [JsonPropertyName("found")] public bool? Found { get; init; }

    [JsonPropertyName("label")] public string? Label { get; init; }

    [JsonPropertyName("polygon")] public IReadOnlyList<NormalizedPoint>? Polygon { get; init; }

    [JsonPropertyName("bbox")] public NormalizedBox? BoundingBox { get; init; }

    [JsonPropertyName("point")] public NormalizedPoint? Point { get; init; }

    // Drag steps only: both endpoints.
    [JsonPropertyName("drag")] public DragEndpoints? Drag { get; init; }
}

public sealed class MemoryOp
{
    [JsonPropertyName("op")] public string? Op { get; init; }

    [JsonPropertyName("goal")] public string? Goal { get; init; }

    [JsonPropertyName("note")] public string? Note { get; init; }

    [JsonPropertyName("craftGoal")] public bool? CraftGoal { get; init; }

    [JsonPropertyName("craftKind")] public string? CraftKind { get; init; }

    [JsonPropertyName("doneWhen")] public string? DoneWhen { get; init; }

    // Manual progress fields.
    [JsonPropertyName("look")] public string? Look { get; init; }
    [JsonPropertyName("moves")] public IReadOnlyList<string>? Moves { get; init; }
    [JsonPropertyName("doneThrough")] public int? DoneThrough { get; init; }
    [JsonPropertyName("done")] public IReadOnlyList<string>? Done { get; init; }
}

// Investigation memory op. run_start is the only op carrying problem/fixedWhen/suspects;
// note/answer may carry outcome.
public sealed class InvestigationOp
{
    [JsonPropertyName("op")] public string? Op { get; init; } // run_start|suspect_verdict|note|answer|run_close

    [JsonPropertyName("problem")] public string? Problem { get; init; }       // run_start only
    [JsonPropertyName("fixedWhen")] public string? FixedWhen { get; init; }   // run_start only
    [JsonPropertyName("suspects")] public IReadOnlyList<InvestigationSuspect>? Suspects { get; init; } // run_start only
    [JsonPropertyName("outcome")] public string? Outcome { get; init; }       // note/answer, optional verbatim result
}

public sealed class InvestigationSuspect
{
    [JsonPropertyName("cause")] public string? Cause { get; init; }
    [JsonPropertyName("test")] public string? Test { get; init; }
    [JsonPropertyName("verdict")] public string? Verdict { get; init; } // open|confirmed|refuted
    [JsonPropertyName("evidence")] public string? Evidence { get; init; }
}

public sealed class ResearchHandoff
{
    [JsonPropertyName("say")] public string? Say { get; init; }
    [JsonPropertyName("mode")] public string? Mode { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
}

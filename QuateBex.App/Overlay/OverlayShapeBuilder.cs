/*
 * Turns a turn's guidance cue into a list of overlay frames holding shapes in screen coordinates.
 * BuildFrames picks a builder from the cue kind. Candidate-based kinds look up a point candidate
 * from the turn and scale its screenshot-pixel geometry. Fallback and sequence kinds map
 * normalized 0–1 geometry through the capture rectangle instead. Single-cue kinds yield one frame,
 * while a sequence yields one frame per usable step with a clamped hold time. A missing candidate,
 * missing geometry or unknown kind yields an empty list rather than an error.
 */
using QuateBex.Core.Abstractions;
using QuateBex.Core.Protocol;

namespace QuateBex.App.Overlay;

internal static class OverlayShapeBuilder
{
    /// <summary>
    /// Hold bounds in milliseconds for ClampSequenceHoldDuration; a step whose delay is null gets
    /// the 3000 default.
    /// </summary>
    public const int SequenceStepMinHoldMs = 1500;
    public const int SequenceStepMaxHoldMs = 6000;
    public const int SequenceStepDefaultHoldMs = 3000;

    /// <summary>
    /// Drag length is a fraction of the capture rectangle's width or height. For example, magnitude
    /// 0.5 is clamped to 0.30, which on a 1000-unit-wide capture gives a 300-unit rightward arrow.
    /// </summary>
    private const double GestureDragDefaultTravelFraction = 0.12;
    private const double GestureDragMinTravelFraction = 0.04;
    private const double GestureDragMaxTravelFraction = 0.30;

    public static IReadOnlyList<OverlayFrame> BuildFrames(
        TurnResponse response,
        IReadOnlyList<PointCandidate> turnCandidates,
        CapturedScreen capturedScreen)
    {
        // The resolved cue's kind wins over the raw cue's kind, and trimming plus lowercasing lets
        // " Point " match "point". A null kind falls through to the empty default.
        var cueKind = (response.ResolvedCue?.Kind ?? response.Cue?.Kind)?.Trim().ToLowerInvariant();
        switch (cueKind)
        {
            case "point":
                return SingleFrame(BuildCandidateBoxShape(response, turnCandidates, capturedScreen));
            case "gesture_drag":
                return SingleFrame(BuildGestureDragShape(response, turnCandidates, capturedScreen));
            case "fallback_visual":
                // Only the resolved cue is consulted here, and only geometry marked Found is
                // drawn. The label comes from the geometry first, then the raw cue's label, then
                // its target.
                var fallbackCue = response.ResolvedCue;
                if (fallbackCue is null) return Array.Empty<OverlayFrame>();
                var locatedGeometry = fallbackCue.VisualFallback;
                if (locatedGeometry is null || !locatedGeometry.Found) return Array.Empty<OverlayFrame>();
                var fallbackLabel = FirstNonEmpty(locatedGeometry.Label, response.Cue?.Label, response.Cue?.Target);
                return SingleFrame(ShapeFromLocatedGeometry(locatedGeometry, capturedScreen, fallbackLabel));
            case "sequence":
                // A null resolved cue or null step list gives an empty result through
                // BuildSequenceFrames.
                return BuildSequenceFrames(response.ResolvedCue?.SequenceSteps, capturedScreen);
            default:
                return Array.Empty<OverlayFrame>();
        }
    }

    /// <summary>
    /// A single-cue frame has zero hold and no persistence, and a null shape becomes an empty list,
    /// so callers never receive a frame without a shape.
    /// </summary>
    private static IReadOnlyList<OverlayFrame> SingleFrame(OverlayShape? shape) =>
        shape is null ? Array.Empty<OverlayFrame>() : new[] { new OverlayFrame(new[] { shape }, HoldDurationMs: 0, Persist: false) };

    private static OverlayShape? BuildCandidateBoxShape(
        TurnResponse response,
        IReadOnlyList<PointCandidate> turnCandidates,
        CapturedScreen capturedScreen)
    {
        // The raw cue's candidate id is tried first, then the resolved cue's requested id.
        var candidateId = response.Cue?.CandidateId ?? response.ResolvedCue?.RequestedCandidateId;
        var candidate = FindCandidate(candidateId, turnCandidates);
        // BoundingBox is read as x, y, width, height in screenshot pixels, so fewer than four
        // entries means there is nothing to draw.
        if (candidate is null || candidate.BoundingBox.Count < 4) return null;

        var box = candidate.BoundingBox;
        var (left, top) = MapScreenshotPixelToScreen(box[0], box[1], capturedScreen);
        // The far corner is mapped separately so width and height come out in screen units. For
        // example, box [100,50,200,40] from a 2000-pixel-wide screenshot of a 1000-wide rectangle
        // at X 0 gives left 50 and width 100.
        var (right, bottom) = MapScreenshotPixelToScreen(box[0] + box[2], box[1] + box[3], capturedScreen);
        var chipText = FirstNonEmpty(response.Cue?.Label, candidate.Label);
        return new OverlayBoxShape(left, top, right - left, bottom - top, chipText);
    }

    private static OverlayShape? BuildGestureDragShape(
        TurnResponse response,
        IReadOnlyList<PointCandidate> turnCandidates,
        CapturedScreen capturedScreen)
    {
        // Unlike the point kind, only the raw cue's candidate id is used here, with no
        // resolved-cue fallback.
        var candidate = FindCandidate(response.Cue?.CandidateId, turnCandidates);
        if (candidate is null || candidate.Center.Count < 2) return null;

        var (originX, originY) = MapScreenshotPixelToScreen(candidate.Center[0], candidate.Center[1], capturedScreen);
        var travelFraction = Math.Clamp(
            response.Cue?.Magnitude ?? GestureDragDefaultTravelFraction,
            GestureDragMinTravelFraction,
            GestureDragMaxTravelFraction);

        // "up" is negative because screen Y grows downward.
        var (offsetX, offsetY) = response.Cue?.Direction?.Trim().ToLowerInvariant() switch
        {
            "up" => (0.0, -travelFraction * capturedScreen.CaptureRectHeight),
            "down" => (0.0, travelFraction * capturedScreen.CaptureRectHeight),
            "left" => (-travelFraction * capturedScreen.CaptureRectWidth, 0.0),
            "right" => (travelFraction * capturedScreen.CaptureRectWidth, 0.0),
            _ => (0.0, 0.0),
        };

        // An unknown or missing direction produces no shape instead of a zero-length arrow.
        if (offsetX == 0.0 && offsetY == 0.0) return null;

        var chipText = FirstNonEmpty(response.Cue?.Label, candidate.Label);
        return new OverlayDragShape(originX, originY, originX + offsetX, originY + offsetY, chipText);
    }

    /// Sequence plan -> one overlay frame per step that located something, each held for its delay_after then handed to the next.
    private static IReadOnlyList<OverlayFrame> BuildSequenceFrames(
        IReadOnlyList<ResolvedSequenceStep>? sequenceSteps,
        CapturedScreen capturedScreen)
    {
        if (sequenceSteps is null) return Array.Empty<OverlayFrame>();

        var sequenceFrames = new List<OverlayFrame>();
        foreach (var step in sequenceSteps)
        {
            // Only an explicit false skips a step; a null Found still draws if any geometry
            // resolves.
            if (step.Found == false) continue;
            var chipText = FirstNonEmpty(step.Label, step.Target);
            var stepShape = ShapeFromStepGeometry(step, capturedScreen, chipText);
            if (stepShape is null) continue;

            sequenceFrames.Add(new OverlayFrame(
                new[] { stepShape },
                ClampSequenceHoldDuration(step.DelayAfterMs),
                Persist: step.Persist == true));
        }

        return sequenceFrames;
    }

    /// Every step holds on screen for a human-readable length of time — even a model-sanitized delay below
    /// the minimum is clamped up (no "flash" steps) — because a sequence is read as narrated steps, not a rapid cascade.
    public static int ClampSequenceHoldDuration(int? delayAfterMs) =>
        Math.Clamp(delayAfterMs ?? SequenceStepDefaultHoldMs, SequenceStepMinHoldMs, SequenceStepMaxHoldMs);

    private static OverlayShape? ShapeFromLocatedGeometry(
        VisualFallbackResult locatedGeometry,
        CapturedScreen capturedScreen,
        string? chipText) =>
        ShapeFromGeometryFields(
            locatedGeometry.Drag,
            locatedGeometry.Polygon,
            locatedGeometry.BoundingBox,
            locatedGeometry.Point,
            capturedScreen,
            chipText);

    private static OverlayShape? ShapeFromStepGeometry(
        ResolvedSequenceStep step,
        CapturedScreen capturedScreen,
        string? chipText) =>
        ShapeFromGeometryFields(step.Drag, step.Polygon, step.BoundingBox, step.Point, capturedScreen, chipText);

    /// <summary>
    /// The shape is chosen by precedence: a drag whose endpoints both resolve, then a polygon with
    /// at least three vertices, then a box, then a point. A drag with an unresolvable endpoint
    /// falls through to the remaining fields.
    /// </summary>
    private static OverlayShape? ShapeFromGeometryFields(
        DragEndpoints? drag,
        IReadOnlyList<NormalizedPoint>? polygon,
        NormalizedBox? boundingBox,
        NormalizedPoint? point,
        CapturedScreen capturedScreen,
        string? chipText)
    {
        if (drag is not null)
        {
            var originPoint = ResolveEndpointCenter(drag.Origin, capturedScreen);
            var destinationPoint = ResolveEndpointCenter(drag.Destination, capturedScreen);
            if (originPoint is not null && destinationPoint is not null)
                return new OverlayDragShape(originPoint.Value.X, originPoint.Value.Y, destinationPoint.Value.X, destinationPoint.Value.Y, chipText);
        }

        if (polygon is not null && polygon.Count >= 3)
            return new OverlayPolygonShape(polygon.Select(vertex => MapNormalizedToScreen(vertex.NormalizedX, vertex.NormalizedY, capturedScreen)).ToArray(), chipText);

        if (boundingBox is not null)
        {
            var (left, top) = MapNormalizedToScreen(boundingBox.NormalizedX, boundingBox.NormalizedY, capturedScreen);
            // Width and height are sizes, so they are scaled by the capture rectangle without
            // adding its origin.
            return new OverlayBoxShape(left, top, boundingBox.NormalizedWidth * capturedScreen.CaptureRectWidth, boundingBox.NormalizedHeight * capturedScreen.CaptureRectHeight, chipText);
        }

        if (point is not null)
        {
            var (centerX, centerY) = MapNormalizedToScreen(point.NormalizedX, point.NormalizedY, capturedScreen);
            return new OverlayPointShape(centerX, centerY, chipText);
        }

        return null;
    }

    /// <summary>
    /// An endpoint's center prefers its point, then its box center, then the average of its polygon
    /// vertices. For example, a box at x 0.2 with width 0.1 centers at 0.25.
    /// </summary>
    private static (double X, double Y)? ResolveEndpointCenter(VisualFallbackResult? dragEndpoint, CapturedScreen capturedScreen)
    {
        if (dragEndpoint is null) return null;
        if (dragEndpoint.Point is not null)
            return MapNormalizedToScreen(dragEndpoint.Point.NormalizedX, dragEndpoint.Point.NormalizedY, capturedScreen);
        if (dragEndpoint.BoundingBox is not null)
        {
            var boundingBox = dragEndpoint.BoundingBox;
            var centerNormalizedX = boundingBox.NormalizedX + boundingBox.NormalizedWidth / 2.0;
            var centerNormalizedY = boundingBox.NormalizedY + boundingBox.NormalizedHeight / 2.0;
            return MapNormalizedToScreen(centerNormalizedX, centerNormalizedY, capturedScreen);
        }
        if (dragEndpoint.Polygon is { Count: > 0 } polygon)
            return MapNormalizedToScreen(
                polygon.Average(vertex => vertex.NormalizedX),
                polygon.Average(vertex => vertex.NormalizedY),
                capturedScreen);
        return null;
    }

    private static PointCandidate? FindCandidate(string? candidateId, IReadOnlyList<PointCandidate> turnCandidates)
    {
        if (string.IsNullOrWhiteSpace(candidateId)) return null;
        // Matches either Id or VisualId, ignoring case. If several candidates match, the first in
        // list order wins.
        return turnCandidates.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, candidateId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.VisualId, candidateId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Normalized coordinates scale by the capture rectangle's size and then shift by its origin.
    /// For example, 0.5 on a rectangle at X 100 with width 800 gives 500.
    /// </summary>
    private static (double X, double Y) MapNormalizedToScreen(double normalizedX, double normalizedY, CapturedScreen capturedScreen) =>
        (
            capturedScreen.CaptureRectX + normalizedX * capturedScreen.CaptureRectWidth,
            capturedScreen.CaptureRectY + normalizedY * capturedScreen.CaptureRectHeight
        );

    private static (double X, double Y) MapScreenshotPixelToScreen(double screenshotPixelX, double screenshotPixelY, CapturedScreen capturedScreen)
    {
        // The scale converts screenshot pixels into capture-rectangle units when the image size
        // differs from the rectangle. A non-positive pixel size falls back to a scale of 1, which
        // avoids dividing by zero.
        var xScale = capturedScreen.PixelWidth > 0 ? (double)capturedScreen.CaptureRectWidth / capturedScreen.PixelWidth : 1.0;
        var yScale = capturedScreen.PixelHeight > 0 ? (double)capturedScreen.CaptureRectHeight / capturedScreen.PixelHeight : 1.0;
        return (capturedScreen.CaptureRectX + screenshotPixelX * xScale, capturedScreen.CaptureRectY + screenshotPixelY * yScale);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or null if every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] textCandidates) =>
        textCandidates.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
}

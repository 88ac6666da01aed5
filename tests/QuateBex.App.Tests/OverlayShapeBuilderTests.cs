using QuateBex.App.Overlay;
using QuateBex.Core.Abstractions;
using QuateBex.Core.Candidates;
using QuateBex.Core.Protocol;

namespace QuateBex.App.Tests;

public class OverlayShapeBuilderTests
{
    // A 1920x1080 monitor at (1000, 100) captured into a 960x540 screenshot.
    private static readonly CapturedScreen Screen = new([], 960, 540, 1000, 100, 1920, 1080, true);

    private static readonly IReadOnlyList<PointCandidate> Candidates = CandidatePipeline.Build(
        [new ControlNode("Save", "Button", 1100, 300, 80, 40, false, null)], ["Save"], (1000, 100, 1920, 1080), 0.5).Candidates;

    [Fact]
    public void PointCueBoxesTheCandidateWhereItsControlIsOnScreen()
    {
        var response = new TurnResponse
        {
            Cue = new RenderCue { Kind = "point", CandidateId = "C1" },
            ResolvedCue = new ResolvedCue { Kind = " Point " },
        };

        OverlayFrame frame = Assert.Single(OverlayShapeBuilder.BuildFrames(response, Candidates, Screen));
        Assert.Equal(new OverlayBoxShape(1100, 300, 80, 40, "Save"), Assert.Single(frame.Shapes));
        Assert.Equal((0, false), (frame.HoldDurationMs, frame.Persist));

        var missing = new TurnResponse { Cue = new RenderCue { Kind = "point", CandidateId = "c9" } };
        Assert.Empty(OverlayShapeBuilder.BuildFrames(missing, Candidates, Screen));
        Assert.Empty(OverlayShapeBuilder.BuildFrames(new TurnResponse { Cue = new RenderCue { Kind = "bearing" } }, Candidates, Screen));
    }

    [Fact]
    public void GestureDragRunsFromTheCandidateCentreWithItsTravelClamped()
    {
        var response = new TurnResponse
        {
            Cue = new RenderCue { Kind = "gesture_drag", CandidateId = "1", Direction = "Right", Magnitude = 0.5, Label = "Drag" },
        };

        OverlayFrame frame = Assert.Single(OverlayShapeBuilder.BuildFrames(response, Candidates, Screen));
        Assert.Equal(new OverlayDragShape(1140, 320, 1140 + 0.30 * 1920, 320, "Drag"), Assert.Single(frame.Shapes));

        var noDirection = new TurnResponse { Cue = new RenderCue { Kind = "gesture_drag", CandidateId = "1" } };
        Assert.Empty(OverlayShapeBuilder.BuildFrames(noDirection, Candidates, Screen));
    }

    [Fact]
    public void VisualFallbackDrawsOnlyFoundGeometryInCaptureCoordinates()
    {
        TurnResponse Fallback(VisualFallbackResult result) => new()
        {
            Cue = new RenderCue { Target = "Render button" },
            ResolvedCue = new ResolvedCue { Kind = "fallback_visual", VisualFallback = result },
        };

        var box = new NormalizedBox { NormalizedX = 0.5, NormalizedY = 0.25, NormalizedWidth = 0.1, NormalizedHeight = 0.1 };
        OverlayFrame frame = Assert.Single(OverlayShapeBuilder.BuildFrames(Fallback(new VisualFallbackResult { Found = true, BoundingBox = box }), [], Screen));
        Assert.Equal(new OverlayBoxShape(1960, 370, 192, 108, "Render button"), Assert.Single(frame.Shapes));

        NormalizedPoint[] triangle = [new() { NormalizedX = 0 }, new() { NormalizedX = 1 }, new() { NormalizedY = 1 }];
        var polygon = Assert.IsType<OverlayPolygonShape>(Assert.Single(Assert.Single(OverlayShapeBuilder.BuildFrames(
            Fallback(new VisualFallbackResult { Found = true, Polygon = triangle, BoundingBox = box, Label = "Area" }), [], Screen)).Shapes));
        Assert.Equal([(1000.0, 100.0), (2920.0, 100.0), (1000.0, 1180.0)], polygon.ScreenPoints);
        Assert.Equal("Area", polygon.LabelChipText);

        Assert.Empty(OverlayShapeBuilder.BuildFrames(Fallback(new VisualFallbackResult { Found = false, BoundingBox = box }), [], Screen));
    }

    [Fact]
    public void SequenceHoldsEachLocatedStepForItsClampedDelay()
    {
        var response = new TurnResponse
        {
            ResolvedCue = new ResolvedCue
            {
                Kind = "sequence",
                SequenceSteps =
                [
                    new ResolvedSequenceStep { Point = new NormalizedPoint { NormalizedX = 0.5, NormalizedY = 0.5 }, DelayAfterMs = 200, Persist = true, Label = "One" },
                    new ResolvedSequenceStep { Found = false, Point = new NormalizedPoint() },
                    new ResolvedSequenceStep { Target = "nothing located" },
                    new ResolvedSequenceStep
                    {
                        Drag = new DragEndpoints
                        {
                            Origin = new VisualFallbackResult { Point = new NormalizedPoint() },
                            Destination = new VisualFallbackResult { BoundingBox = new NormalizedBox { NormalizedX = 0.2, NormalizedWidth = 0.1 } },
                        },
                    },
                    new ResolvedSequenceStep { Point = new NormalizedPoint(), DelayAfterMs = 60_000 },
                ],
            },
        };

        IReadOnlyList<OverlayFrame> frames = OverlayShapeBuilder.BuildFrames(response, [], Screen);

        Assert.Equal([1500, 3000, 6000], frames.Select(frame => frame.HoldDurationMs));
        Assert.Equal([true, false, false], frames.Select(frame => frame.Persist));
        Assert.Equal(new OverlayPointShape(1960, 640, "One"), Assert.Single(frames[0].Shapes));
        Assert.Equal(new OverlayDragShape(1000, 100, 1000 + 0.25 * 1920, 100, null), Assert.Single(frames[1].Shapes));
    }
}

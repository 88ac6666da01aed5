/*
 * Defines the concrete overlay mark records. Each one passes its optional label to the
 * OverlayShape base and overrides two things: an anchor point, and a screen-space bounding box
 * given as (Left, Top, Right, Bottom). Boxes and polygons take both values straight from their
 * geometry. Points and drags pad their bounds by fixed margins, so a tiny or thin mark still gets
 * a usable area. OverlayFrame groups the shapes with a hold time and a carry-over flag.
 */
namespace QuateBex.App.Overlay;

internal sealed record OverlayBoxShape(
    double ScreenLeft,
    double ScreenTop,
    double ScreenWidth,
    double ScreenHeight,
    string? LabelChipText) : OverlayShape(LabelChipText)
{
    /// <summary>
    /// Anchor is the box centre, e.g. left 100, top 50, width 40, height 20 gives (120, 60).
    /// </summary>
    public override (double X, double Y) AnchorScreenPoint =>
        (ScreenLeft + (ScreenWidth / 2.0), ScreenTop + (ScreenHeight / 2.0));

    public override (double Left, double Top, double Right, double Bottom) ScreenBounds =>
        (ScreenLeft, ScreenTop, ScreenLeft + ScreenWidth, ScreenTop + ScreenHeight);
}

internal sealed record OverlayPolygonShape(
    IReadOnlyList<(double X, double Y)> ScreenPoints,
    string? LabelChipText) : OverlayShape(LabelChipText)
{
    /// <summary>
    /// Anchor is the plain mean of the vertices, not the area centroid. An empty ScreenPoints list
    /// makes Average, Min and Max throw InvalidOperationException, so at least one point is
    /// required.
    /// </summary>
    public override (double X, double Y) AnchorScreenPoint =>
        (
            ScreenPoints.Average(point => point.X),
            ScreenPoints.Average(point => point.Y)
        );

    public override (double Left, double Top, double Right, double Bottom) ScreenBounds =>
        (
            ScreenPoints.Min(point => point.X),
            ScreenPoints.Min(point => point.Y),
            ScreenPoints.Max(point => point.X),
            ScreenPoints.Max(point => point.Y)
        );
}

internal sealed record OverlayPointShape(
    double ScreenCenterX,
    double ScreenCenterY,
    string? LabelChipText) : OverlayShape(LabelChipText)
{
    /// <summary>
    /// Bounds form a 52-by-52 square around the centre, e.g. centre (200, 300) gives (174, 274,
    /// 226, 326).
    /// </summary>
    private const double DismissalHalfExtent = 26.0;

    public override (double X, double Y) AnchorScreenPoint => (ScreenCenterX, ScreenCenterY);

    public override (double Left, double Top, double Right, double Bottom) ScreenBounds =>
        (
            ScreenCenterX - DismissalHalfExtent,
            ScreenCenterY - DismissalHalfExtent,
            ScreenCenterX + DismissalHalfExtent,
            ScreenCenterY + DismissalHalfExtent
        );
}

internal sealed record OverlayDragShape(
    double OriginScreenX,
    double OriginScreenY,
    double DestinationScreenX,
    double DestinationScreenY,
    string? LabelChipText) : OverlayShape(LabelChipText)
{
    private const double DismissalPadding = 18.0;

    /// <summary>
    /// Anchor is the drag origin, not the midpoint of the arrow.
    /// </summary>
    public override (double X, double Y) AnchorScreenPoint => (OriginScreenX, OriginScreenY);

    /// <summary>
    /// Min and Max keep Left below Right and Top below Bottom for leftward or upward drags, then
    /// the bounds are padded by 18 on every side.
    /// </summary>
    public override (double Left, double Top, double Right, double Bottom) ScreenBounds =>
        (
            Math.Min(OriginScreenX, DestinationScreenX) - DismissalPadding,
            Math.Min(OriginScreenY, DestinationScreenY) - DismissalPadding,
            Math.Max(OriginScreenX, DestinationScreenX) + DismissalPadding,
            Math.Max(OriginScreenY, DestinationScreenY) + DismissalPadding
        );
}

/// <summary>
/// HoldDurationMs is in milliseconds.
/// </summary>
internal sealed record OverlayFrame(
    IReadOnlyList<OverlayShape> Shapes,
    int HoldDurationMs,
    bool Persist);

namespace QuateBex.Core.Candidates;

public interface ICandidateSource
{
    // The controls of the window the user is looking at, in screen coordinates.
    Task<IReadOnlyList<ControlNode>> HarvestAsync(CancellationToken cancellationToken);
}

// One harvested control: its label, control type, screen rectangle, selected/toggled state and value.
public sealed record ControlNode(
    string Label,
    string ControlType,
    double ScreenX,
    double ScreenY,
    double ScreenWidth,
    double ScreenHeight,
    bool IsSelected,
    string? Value);

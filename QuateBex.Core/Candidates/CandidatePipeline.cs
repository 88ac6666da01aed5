using System.Globalization;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Candidates;

/// <summary>
/// Turns the harvested controls into the turn's point candidates: the controls the prepass keywords name, inside the capture
/// rectangle, their boxes mapped from screen coordinates into screenshot pixels (offset by the rectangle's origin, times the
/// screenshot scale: the inverse of the overlay's screenshot-to-screen mapping).
/// </summary>
public static class CandidatePipeline
{
    public sealed record PipelineResult(
        IReadOnlyList<PointCandidate> Candidates,
        IReadOnlyList<string> AlreadyActiveControlLabels);

    public static PipelineResult Build(
        IReadOnlyList<ControlNode> controls,
        IReadOnlyList<string> keywords,
        (int X, int Y, int Width, int Height) captureRect,
        double scale)
    {
        // A control belongs to the screenshot when its centre lies inside the capture rectangle.
        List<ControlNode> capturedControls = controls
            .Where(control =>
                control.ScreenX + control.ScreenWidth / 2 >= captureRect.X &&
                control.ScreenX + control.ScreenWidth / 2 < captureRect.X + captureRect.Width &&
                control.ScreenY + control.ScreenHeight / 2 >= captureRect.Y &&
                control.ScreenY + control.ScreenHeight / 2 < captureRect.Y + captureRect.Height)
            .ToList();

        var candidates = new List<PointCandidate>();
        foreach (ControlNode control in capturedControls)
        {
            bool named = keywords.Any(keyword =>
                !string.IsNullOrWhiteSpace(keyword) &&
                control.Label.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!named)
            {
                continue;
            }

            int left = (int)Math.Round((control.ScreenX - captureRect.X) * scale);
            int top = (int)Math.Round((control.ScreenY - captureRect.Y) * scale);
            int width = (int)Math.Round(control.ScreenWidth * scale);
            int height = (int)Math.Round(control.ScreenHeight * scale);
            string visualId = (candidates.Count + 1).ToString(CultureInfo.InvariantCulture);
            candidates.Add(new PointCandidate
            {
                Id = "c" + visualId,
                VisualId = visualId,
                Label = control.Label,
                Role = control.ControlType,
                Description = $"{control.ControlType} \"{control.Label}\"",
                BoundingBox = [left, top, width, height],
                Center = [left + width / 2, top + height / 2],
                Selected = control.IsSelected ? true : null,
                Value = control.Value,
            });
        }

        string[] alreadyActiveControlLabels = capturedControls
            .Where(control => control.IsSelected && !string.IsNullOrWhiteSpace(control.Label))
            .Select(control => control.Label)
            .Distinct()
            .ToArray();
        return new PipelineResult(candidates, alreadyActiveControlLabels);
    }
}

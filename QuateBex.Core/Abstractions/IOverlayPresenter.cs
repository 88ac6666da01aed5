using QuateBex.Core.Protocol;

namespace QuateBex.Core.Abstractions;

public interface IOverlayPresenter
{
    // Paints a turn's cue over the screen it was resolved against.
    void PresentCue(TurnResponse response, IReadOnlyList<PointCandidate> turnCandidates, CapturedScreen capturedScreen);

    void ClearAnnotations();
}

using QuateBex.Core.Abstractions;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Turn;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// Paints the turn's cue. A deferred visual fallback is first completed against a high-resolution capture and then painted
    /// against that capture. Only the latest turn paints; any fault leaves the overlay empty, but cancellation propagates.
    /// </summary>
    private async Task RenderCueFailOpenAsync(
        TurnResponse response,
        IReadOnlyList<PointCandidate> turnCandidates,
        CapturedScreen turnScreenshot,
        long thisTurnToken,
        CancellationToken cancellationToken)
    {
        try
        {
            TurnResponse cueResponse = response;
            CapturedScreen cueScreenshot = turnScreenshot;
            if (response.ResolvedCue is { VisualFallback: { Deferred: true, Request: { } deferredRequest } } resolvedCue)
            {
                cueScreenshot = await _screenCapturer.CaptureHiResFallbackScreenshotAsync(cancellationToken);
                VisualFallbackResult? completedFallback = await _turnClient.CompleteDeferredVisualFallbackAsync(
                    deferredRequest, cueScreenshot, cancellationToken);
                if (completedFallback is null)
                {
                    return;
                }

                cueResponse = WithVisualFallback(response, resolvedCue, completedFallback);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (Interlocked.Read(ref _latestTurnToken) != thisTurnToken)
            {
                return;
            }

            _overlayPresenter.PresentCue(cueResponse, turnCandidates, cueScreenshot);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
#pragma warning disable CA1031 // fail-open: a cue fault must never fail the spoken answer.
        catch
        {
        }
#pragma warning restore CA1031
    }

    private static TurnResponse WithVisualFallback(TurnResponse response, ResolvedCue resolvedCue, VisualFallbackResult visualFallback) => new()
    {
        ResolveTurnTraceId = response.ResolveTurnTraceId,
        Say = response.Say,
        Observe = response.Observe,
        Cue = response.Cue,
        ResolvedCue = new ResolvedCue
        {
            Kind = resolvedCue.Kind,
            Status = resolvedCue.Status,
            RequestedCandidateId = resolvedCue.RequestedCandidateId,
            CandidateFound = resolvedCue.CandidateFound,
            VisualFallback = visualFallback,
            SequenceSteps = resolvedCue.SequenceSteps,
        },
        Memory = response.Memory,
        Investigation = response.Investigation,
        ResearchHandoff = response.ResearchHandoff,
    };
}

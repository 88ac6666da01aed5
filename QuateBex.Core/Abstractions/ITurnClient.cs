/*
 * Asynchronous, cancellable server calls. Each takes a request (or token only) and returns a
 * nullable result, so callers must handle null for every call.
 */
using System.Text.Json;
using QuateBex.Core.Protocol;

namespace QuateBex.Core.Abstractions;

public interface ITurnClient
{
    Task<TurnResponse?> ResolveTurnAsync(TurnRequest request, CancellationToken cancellationToken);

    Task<PointKeywordResponse?> ResolvePointKeywordsAsync(PointKeywordRequest request, CancellationToken cancellationToken);

    Task<ScreenObservationResponse?> ObserveScreenAsync(ScreenObservationRequest request, CancellationToken cancellationToken);

    Task<IntermediateSayResponse?> IntermediateSayAsync(
        IntermediateSayRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the deferred request as untyped JSON together with a separate high-resolution capture.
    /// </summary>
    Task<VisualFallbackResult?> CompleteDeferredVisualFallbackAsync(
        JsonElement deferredRequest,
        CapturedScreen hiResScreenshot,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns raw audio bytes or null, the same shape as each chunk task ITtsPlayer consumes.
    /// </summary>
    Task<byte[]?> SynthesizeSpeechAsync(TtsRequest request, CancellationToken cancellationToken);

    Task<string?> FetchTranscribeTokenAsync(CancellationToken cancellationToken);
}

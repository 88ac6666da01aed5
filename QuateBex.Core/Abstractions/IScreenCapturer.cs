/*
 * Two asynchronous, cancellable ways to get a CapturedScreen: a turn screenshot and a hi-res
 * fallback.
 */
namespace QuateBex.Core.Abstractions;

public interface IScreenCapturer
{
    Task<CapturedScreen> CaptureTurnScreenshotAsync(CancellationToken cancellationToken);
    Task<CapturedScreen> CaptureHiResFallbackScreenshotAsync(CancellationToken cancellationToken);
}

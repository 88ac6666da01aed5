/*
 * Builds a TurnOrchestrator on a real WorkerTurnClient that talks to StandIn, with one FakeDesktop
 * standing in for screen capture, control harvesting, speech playback and the overlay. Every
 * spoken line and status change is collected into lists for the tests to read. FakeDesktop counts
 * stop, clear and high-resolution capture calls. It keeps the audio and cues it receives, and
 * returns fixed screenshots made by the real ScreenshotScaler from a blank frame.
 */
using QuateBex.Core.Abstractions;
using QuateBex.Core.Candidates;
using QuateBex.Core.Imaging;
using QuateBex.Core.Protocol;
using QuateBex.Core.Tts;
using QuateBex.Core.Turn;

namespace QuateBex.App.Tests;

/// <summary>The orchestrator joined to the worker client as the App joins them, with what this machine lacks given by the test.</summary>
internal sealed class TurnUnderTest
{
    /// <summary>
    /// `workerBaseUri` overrides StandIn's address, which is how the network-failure test points
    /// the client at a closed port.
    /// </summary>
    public TurnUnderTest(StandIn standIn, IAuthManager authManager, Uri? workerBaseUri = null)
    {
        var sessionIdentity = new SessionIdentity("install-test", "1.0.0");
        var turnClient = new WorkerTurnClient(standIn.HttpClient, workerBaseUri ?? standIn.BaseUri, sessionIdentity, authManager);
        // Desktop is set by its property initializer before this constructor body runs, so it is
        // non-null here. The same instance serves all four desktop roles.
        Orchestrator = new TurnOrchestrator(turnClient, Desktop, Desktop, Desktop, Desktop, new TtsPlaybackPolicy(), sessionIdentity);
        // The handlers are attached before any turn runs, so Said and Statuses hold every event in
        // order.
        Orchestrator.AssistantSaid += Said.Add;
        Orchestrator.StatusChanged += Statuses.Add;
    }

    public TurnOrchestrator Orchestrator { get; }
    public FakeDesktop Desktop { get; } = new();
    public List<string> Said { get; } = new();
    public List<string> Statuses { get; } = new();
}

/// <summary>A screen, a control tree, a speaker and an overlay, recording what they are given.</summary>
internal sealed class FakeDesktop : IScreenCapturer, ICandidateSource, ITtsPlayer, IOverlayPresenter
{
    // A 1920x1080 monitor at (1000, 100): the turn screenshot is half size, the high-resolution one full size.
    public static readonly CapturedScreen TurnScreen = Capture(960, 540);
    /// <summary>
    /// Scaled to a 1920 width, the capture stays 1920x1080 because ScreenshotScaler never upscales.
    /// TurnScreen, scaled to 960, comes out 960x540.
    /// </summary>
    public static readonly CapturedScreen HiResScreen = Capture(1920, 1080);

    public int HiResCaptureCount { get; private set; }
    public int StopCount { get; private set; }
    public int ClearCount { get; private set; }
    /// <summary>
    /// Each entry is one PlayChunksAsync call, holding the downloaded bytes of every chunk in that
    /// line.
    /// </summary>
    public List<byte[]?[]> SpokenLines { get; } = new();
    public List<(TurnResponse Response, IReadOnlyList<PointCandidate> Candidates, CapturedScreen Screen)> PresentedCues { get; } = new();

    public bool IsPlaying => false;

    /// <summary>
    /// Every turn gets the same instance, and the fallback test relies on this to tell the two
    /// captures apart with Assert.Same.
    /// </summary>
    public Task<CapturedScreen> CaptureTurnScreenshotAsync(CancellationToken cancellationToken) => Task.FromResult(TurnScreen);

    public Task<CapturedScreen> CaptureHiResFallbackScreenshotAsync(CancellationToken cancellationToken)
    {
        HiResCaptureCount++;
        return Task.FromResult(HiResScreen);
    }

    /// <summary>
    /// Coordinates are in screen space on the monitor at (1000, 100). Only Bold has its state flag
    /// set.
    /// </summary>
    public Task<IReadOnlyList<ControlNode>> HarvestAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ControlNode>>(
        [
            new ControlNode("Save", "Button", 1100, 300, 80, 40, false, null),
            new ControlNode("Cancel", "Button", 1200, 300, 80, 40, false, null),
            new ControlNode("Bold", "CheckBox", 1300, 300, 40, 40, true, null),
        ]);

    /// <summary>
    /// All chunk downloads are awaited before the line is recorded. The generation and token are
    /// ignored.
    /// </summary>
    public async Task PlayChunksAsync(IReadOnlyList<Task<byte[]?>> chunkDownloads, long playbackGeneration, CancellationToken cancellationToken) =>
        SpokenLines.Add(await Task.WhenAll(chunkDownloads));

    public void Stop() => StopCount++;

    public void PresentCue(TurnResponse response, IReadOnlyList<PointCandidate> turnCandidates, CapturedScreen capturedScreen) =>
        PresentedCues.Add((response, turnCandidates, capturedScreen));

    public void ClearAnnotations() => ClearCount++;

    /// <summary>
    /// The source is an all-zero 1920x1080 buffer at four bytes per pixel. Only the output size
    /// varies, and the returned screen always describes the same monitor geometry.
    /// </summary>
    private static CapturedScreen Capture(int pixelWidth, int pixelHeight)
    {
        (byte[] jpegBytes, int width, int height) = ScreenshotScaler.ScaleToJpeg(
            new byte[1920 * 1080 * 4], 1920, 1080, pixelWidth, ScreenshotScaler.DefaultJpegQuality);
        return new CapturedScreen(jpegBytes, width, height, 1000, 100, 1920, 1080, true);
    }
}

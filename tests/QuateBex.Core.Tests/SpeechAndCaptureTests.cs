/*
 * Unit tests for three Core pieces that feed a turn: TtsChunkSplitter turns text into speech
 * chunks, TtsPlaybackPolicy decides when queued or in-flight speech gives way, and
 * ScreenshotScaler and CandidatePipeline produce the screenshot and the control candidates in its
 * pixel space.
 */
using QuateBex.Core.Candidates;
using QuateBex.Core.Imaging;
using QuateBex.Core.Tts;
using SkiaSharp;

namespace QuateBex.Core.Tests;

public class SpeechAndCaptureTests
{
    [Fact]
    public void ChunkSplitterKeepsTheFirstChunkShortAndBreaksOnSentencesBeforeClauses()
    {
        // Whitespace-only text yields no chunks, and surrounding whitespace is trimmed from a
        // single chunk.
        Assert.Empty(TtsChunkSplitter.Split("   "));
        Assert.Equal(["Click Save."], TtsChunkSplitter.Split("  Click Save.  "));

        const string first = "Open the Deliver page, then look at the bottom bar.";
        const string second = "Pick the H.264 preset from the list on the left, set a file name and a folder you can find again later.";
        const string third = "Finally press Add to Render Queue, then Render All, and wait until the progress bar reaches the end.";
        // Each sentence becomes its own chunk. The period inside H.264 does not end a chunk.
        Assert.Equal([first, second, third], TtsChunkSplitter.Split($"{first} {second} {third}"));

        // With no sentence end in the first window the last clause boundary is taken.
        const string clauses = "Open the Deliver page at the bottom, pick the preset you used last time, set the file name and render";
        // The break falls after the comma, and the comma stays with the first chunk.
        Assert.Equal(["Open the Deliver page at the bottom,", "pick the preset you used last time, set the file name and render"],
            TtsChunkSplitter.Split(clauses));
    }

    [Fact]
    public void UserTurnSupersedesQueuedSpeechWhileACheckTurnWaitsOnceForTheLineInFlight()
    {
        var policy = new TtsPlaybackPolicy();
        long generation = policy.CurrentGeneration;
        // Starting a user turn moves the generation on, so chunks queued under the old generation
        // may no longer start.
        policy.UserTurnStarted();
        Assert.False(policy.MayStartChunk(generation));

        policy.SyntheticCheckTurnStarted();
        Assert.True(policy.MayStartChunk(policy.CurrentGeneration));
        // A check turn waits for the line in flight only while one is actually playing.
        Assert.True(policy.MustAwaitInFlightLine(lineCurrentlyPlaying: true));
        Assert.False(policy.MustAwaitInFlightLine(lineCurrentlyPlaying: false));
        policy.ResponseSpeechStarted();
        // Once response speech starts, the one-time wait is used up.
        Assert.False(policy.MustAwaitInFlightLine(lineCurrentlyPlaying: true));

        policy.SyntheticCheckTurnStarted();
        policy.UserTurnStarted();
        // A user turn arriving after a check turn cancels the pending wait.
        Assert.False(policy.MustAwaitInFlightLine(lineCurrentlyPlaying: true));
    }

    [Fact]
    public void ScreenshotKeepsItsAspectIsNeverUpscaledAndDecodesAsJpeg()
    {
        // The longer side is capped at 1120. For 2560x1440 that gives 1440·1120/2560 = 630; for
        // portrait 1080x2160 the height is capped, giving 1080·1120/2160 = 560 wide.
        Assert.Equal((1120, 630), ScreenshotScaler.ComputeAspectPreservingOutputSize(2560, 1440, 1120));
        Assert.Equal((560, 1120), ScreenshotScaler.ComputeAspectPreservingOutputSize(1080, 2160, 1120));
        // 800x600 already fits, so it is returned unchanged rather than enlarged.
        Assert.Equal((800, 600), ScreenshotScaler.ComputeAspectPreservingOutputSize(800, 600, 1120));

        byte[] pixels = Enumerable.Range(0, 400 * 200 * 4).Select(index => (byte)(index % 251)).ToArray();
        (byte[] jpegBytes, int width, int height) = ScreenshotScaler.ScaleToJpeg(pixels, 400, 200, 100, ScreenshotScaler.DefaultJpegQuality);
        Assert.Equal((100, 50), (width, height));
        using SKBitmap decoded = SKBitmap.Decode(jpegBytes);
        Assert.Equal((100, 50), (decoded.Width, decoded.Height));

        // Ten bytes cannot hold 400·200·4 pixels, so scaling rejects the buffer.
        Assert.Throws<ArgumentException>(() => ScreenshotScaler.ScaleToJpeg(new byte[10], 400, 200, 100, 82));
    }

    [Fact]
    public void PipelineKeepsNamedControlsInsideTheCaptureInScreenshotPixels()
    {
        ControlNode[] controls =
        [
            new("Save", "Button", 1100, 300, 80, 40, false, null),
            new("Save As", "MenuItem", 3100, 300, 80, 40, false, null),
            new("Cancel", "Button", 1200, 300, 80, 40, false, null),
            new("Bold", "CheckBox", 1300, 300, 40, 40, true, null),
            new("File name", "Edit", 1400, 300, 200, 40, false, "clip.mp4"),
        ];

        // The capture is 1920x1080 at (1000, 100) at scale 0.5. Keywords match labels regardless
        // of case. Save As sits at x = 3100, past the capture's right edge at 2920, and is not
        // kept. The blank keyword adds nothing.
        CandidatePipeline.PipelineResult result = CandidatePipeline.Build(controls, ["save", "file name", " "], (1000, 100, 1920, 1080), 0.5);

        Assert.Equal(["Save", "File name"], result.Candidates.Select(candidate => candidate.Label));
        Assert.Equal(["1", "2"], result.Candidates.Select(candidate => candidate.VisualId));
        Assert.Equal(2, result.Candidates.Select(candidate => candidate.Id).Distinct().Count());
        // Screen to screenshot pixels: (1100−1000)·0.5 = 50, (300−100)·0.5 = 100, 80·0.5 = 40,
        // 40·0.5 = 20. The center is (50+20, 100+10).
        Assert.Equal([50, 100, 40, 20], result.Candidates[0].BoundingBox);
        Assert.Equal([70, 110], result.Candidates[0].Center);
        Assert.Equal("Button", result.Candidates[0].Role);
        Assert.Equal("clip.mp4", result.Candidates[1].Value);
        // Bold is listed as active even though no keyword named it.
        Assert.Equal(["Bold"], result.AlreadyActiveControlLabels);
    }
}

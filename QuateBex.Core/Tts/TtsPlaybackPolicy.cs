namespace QuateBex.Core.Tts;

/// <summary>
/// Pure decision logic for TTS generation-token playback. No I/O, no actual audio.
/// </summary>
public sealed class TtsPlaybackPolicy
{
    /// <summary>Intermediate lead-in gap: how long the assistant's next spoken line waits after a user turn ends before starting.</summary>
    public static readonly TimeSpan IntermediateTurnLeadInGap = TimeSpan.FromSeconds(3);

    private long _playbackGeneration;
    private bool _preserveInFlightUntilNextResponse;

    public long CurrentGeneration => Interlocked.Read(ref _playbackGeneration);

    /// <summary>A user turn supersedes anything pending or still playing — the generation advances and the preservation waiver is dropped.</summary>
    public long UserTurnStarted()
    {
        _preserveInFlightUntilNextResponse = false;

        return Interlocked.Increment(ref _playbackGeneration);
    }

    /// <summary>
    /// The second user-turn flavor: an autonomous check turn. Unlike a user turn it does NOT bump the generation — a line already
    /// accepted may be mid-stream, and the check's first line must wait for it to finish rather than cut it.
    /// </summary>
    public void SyntheticCheckTurnStarted() => _preserveInFlightUntilNextResponse = true;

    /// <summary>Whether the line about to start must wait for the in-flight say (<paramref name="lineCurrentlyPlaying"/>) to drain rather than pre-empt
    /// it. True once for the first say of a synthetic check turn; consumed by <see cref="ResponseSpeechStarted"/>.</summary>
    public bool MustAwaitInFlightLine(bool lineCurrentlyPlaying) => _preserveInFlightUntilNextResponse && lineCurrentlyPlaying;

    /// <summary>The first line of the responding turn decides preservation: once it has started, normal pre-empt semantics resume for the rest of the
    /// response.</summary>
    public void ResponseSpeechStarted() => _preserveInFlightUntilNextResponse = false;

    /// <summary>True if a chunk captured at <paramref name="chunkGeneration"/> may still start (the generation has not advanced).</summary>
    public bool MayStartChunk(long chunkGeneration) => chunkGeneration == CurrentGeneration;
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QuateBex.Core.Abstractions;

namespace QuateBex.Audio;

public sealed class NAudioTtsPlayer : ITtsPlayer
{
    private const int SharedModeLatencyMilliseconds = 200;

    // IsPlaying only reflects the per-chunk NAudio device, which is null between
    // chunks. A separate "playback session" stamp lets Stop or a new call bump a
    // value so that an already-running PlayChunksAsync loop exits on its own.
    private readonly object naudioStateLock = new();
    private long playbackSessionStamp;

    // The caller's playback generation is tracked as well; a call keeps playing
    // only while both its captured stamp and its generation are still current.
    private long currentPlaybackGeneration;

    private WasapiOut? activeWasapiOut;

    public bool IsPlaying
    {
        get
        {
            lock (naudioStateLock)
            {
                return activeWasapiOut is not null && activeWasapiOut.PlaybackState == PlaybackState.Playing;
            }
        }
    }

    public async Task PlayChunksAsync(
        IReadOnlyList<Task<byte[]?>> chunkDownloads,
        long playbackGeneration,
        CancellationToken cancellationToken)
    {
        // A superseded caller (Stop or a fresh PlayChunksAsync bumped the stamp after we
        // captured it) keeps a stale value and bails at the next checkpoint rather than
        // overlapping audio with the new session.
        long thisCallSessionStamp = Interlocked.Increment(ref playbackSessionStamp);

        // Record this call's generation as the current one.
        Interlocked.Exchange(ref currentPlaybackGeneration, playbackGeneration);

        foreach (Task<byte[]?> download in chunkDownloads)
        {
            byte[]? mp3Bytes;
            try
            {
                mp3Bytes = await download.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A chunk whose download fails is skipped so the rest of the response
                // is still heard.
                continue;
            }

            if (mp3Bytes is null || mp3Bytes.Length == 0)
                continue;

            if (cancellationToken.IsCancellationRequested)
                return;

            if (!ThisCallIsStillCurrent(thisCallSessionStamp, playbackGeneration))
                return;

            MemoryStream? chunkMp3Stream = null;
            Mp3FileReader? chunkMp3Reader = null;
            WasapiOut? chunkOutput = null;
            TaskCompletionSource<bool> chunkPlaybackStopped =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            bool chunkPlaybackStarted = false;

            lock (naudioStateLock)
            {
                if (!ThisCallIsStillCurrent(thisCallSessionStamp, playbackGeneration))
                    return;
                try
                {
                    chunkMp3Stream = new MemoryStream(mp3Bytes, writable: false);
                    chunkMp3Reader = new Mp3FileReader(chunkMp3Stream);

                    // Shared mode (not exclusive): exclusive WASAPI hands the endpoint
                    // to us alone and silences everything else while we play.
                    chunkOutput = new WasapiOut(AudioClientShareMode.Shared, SharedModeLatencyMilliseconds);

                    // Any stop cause -- end of the chunk, Stop, or a device fault --
                    // completes chunkPlaybackStopped so the loop never waits on it forever.
                    chunkOutput.PlaybackStopped += (_, _) =>
                    {
                        chunkPlaybackStopped.TrySetResult(true);
                    };
                    chunkOutput.Init(chunkMp3Reader);
                    // A chunk still playing from a superseded call stops here, before tracking
                    // moves to this one, so the two never overlap.
                    activeWasapiOut?.Stop();
                    activeWasapiOut = chunkOutput;
                    chunkOutput.Play();
                    chunkPlaybackStarted = true;
                }
                catch (Exception)
                {
                    // We don't know everything that can throw here (WasapiOut with no
                    // endpoint, a corrupt MP3 chunk, etc.); skipping one chunk beats
                    // tearing the whole response down.
                    if (ReferenceEquals(activeWasapiOut, chunkOutput))
                        activeWasapiOut = null;
                    DisposeChunkResources(chunkOutput, chunkMp3Reader, chunkMp3Stream);
                }
            }

            if (chunkPlaybackStarted)
            {
                await chunkPlaybackStopped.Task.ConfigureAwait(false);

                lock (naudioStateLock)
                {
                    if (ReferenceEquals(activeWasapiOut, chunkOutput))
                        activeWasapiOut = null;
                    DisposeChunkResources(chunkOutput, chunkMp3Reader, chunkMp3Stream);
                }
            }
        }
    }

    public void Stop()
    {
        // Bump the stamp before touching NAudio so an in-flight PlayChunksAsync
        // invocation sees it no longer matches its captured value and exits at
        // its next checkpoint. Without this, Stop only interrupts the single
        // chunk that happens to be playing, and the rest of a queued
        // multi-chunk response would play out anyway.
        Interlocked.Increment(ref playbackSessionStamp);

        lock (naudioStateLock)
        {
            try
            {
                activeWasapiOut?.Stop();
            }
            catch (Exception)
            {
                // Nothing sensible to do here; leaving the user unable to interrupt
                // playback would be a much larger problem.
            }
        }
    }

    private bool ThisCallIsStillCurrent(long thisCallSessionStamp, long thisCallPlaybackGeneration)
    {
        return Interlocked.Read(ref playbackSessionStamp) == thisCallSessionStamp
               && Interlocked.Read(ref currentPlaybackGeneration) == thisCallPlaybackGeneration;
    }

    private static void DisposeChunkResources(
        WasapiOut? chunkOutput,
        Mp3FileReader? chunkMp3Reader,
        MemoryStream? chunkMp3Stream)
    {
        try
        {
            chunkOutput?.Dispose();
        }
        catch (Exception)
        {
            // Nothing to do beyond letting the next trip through PlayChunksAsync start
            // fresh; a leaked device handle here is undesirable but not fatal.
        }

        try
        {
            chunkMp3Reader?.Dispose();
        }
        catch (Exception)
        {
            // Same reasoning as the chunkOutput disposal above.
        }

        try
        {
            chunkMp3Stream?.Dispose();
        }
        catch (Exception)
        {
            // Same reasoning as the chunkOutput disposal above.
        }
    }
}

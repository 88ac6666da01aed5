/*
 * Plays audio chunks given as pending downloads tagged with a generation number, with a playing
 * flag and Stop.
 */
namespace QuateBex.Core.Abstractions;

public interface ITtsPlayer
{
    bool IsPlaying { get; }

    Task PlayChunksAsync(
        IReadOnlyList<Task<byte[]?>> chunkDownloads,
        long playbackGeneration,
        CancellationToken cancellationToken);

    void Stop();
}

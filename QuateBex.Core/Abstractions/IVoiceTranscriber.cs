/*
 * Two-call contract: StartAsync, then FinishAsync, which returns a possibly null string.
 */
namespace QuateBex.Core.Abstractions;

public interface IVoiceTranscriber
{
    Task StartAsync(CancellationToken cancellationToken);
    Task<string?> FinishAsync(CancellationToken cancellationToken);
}

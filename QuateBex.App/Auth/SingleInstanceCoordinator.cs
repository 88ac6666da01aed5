/*
 * Decides which copy of the process is the first by creating an owned named mutex, then moves
 * sign-in callback links from later copies to that first one over a named pipe. The first copy
 * runs a loop on a background task that accepts one client at a time, reads a single line and
 * raises CallbackUrlReceived with it. A later copy connects as a client, writes the link as one
 * line and gives up after three seconds if nobody is listening. Dispose stops the loop and
 * releases the mutex so the next launch can become first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using QuateBex.App.Diagnostics;

namespace QuateBex.App.Auth;

/// <summary>
/// Enforces a single running instance of QuateBex.App and hands auth callback URLs
/// (quatebex://auth/callback?...) from a freshly-launched second instance to the first instance.
///
/// Lifecycle:
///   1. A coordinator is constructed at startup and IsFirstInstance is checked.
///      a. If not the first instance: call SendToFirstInstance(url) and exit — the first instance
///         picks the URL up via its named-pipe server.
///      b. If the first instance: call StartCallbackServer() so subsequent invocations can forward.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    /// <summary>
    /// Every launched copy must use these same two names, because the mutex and the pipe are the
    /// only way the copies find each other. The mutex is local to the logon session, so the pipe,
    /// whose names are machine-wide, carries the session's number as well.
    /// </summary>
    private const string SingleInstanceMutexName = "QuateBex.Windows.SingleInstance";
    private static readonly string CallbackPipeName = "QuateBex.Windows.Callback." + Process.GetCurrentProcess().SessionId;

    private readonly Mutex _singleInstanceMutex;
    private readonly bool _isFirstInstance;
    /// <summary>
    /// Stays null unless StartCallbackServer has run, which is why Dispose uses null-conditional
    /// calls on it.
    /// </summary>
    private CancellationTokenSource? _pipeServerCancellation;

    public SingleInstanceCoordinator()
    {
        // The out value is true only when this call created the mutex; if it already exists, this
        // thread gets no ownership, which is why Dispose releases it only for the first instance.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, name: SingleInstanceMutexName, out _isFirstInstance);
    }

    public bool IsFirstInstance => _isFirstInstance;

    /// <summary>Raised on the pipe-server background task whenever a forwarded callback URL arrives.</summary>
    public event Action<string>? CallbackUrlReceived;

    /// <summary>
    /// Connects as a client to the first instance's pipe and sends the given callback URL.
    /// Failures (including a connection timeout) are logged and swallowed rather than
    /// crashing the second instance.
    /// </summary>
    public void SendToFirstInstance(string callbackUrl)
    {
        try
        {
            // CurrentUserOnly refuses a pipe that another account created under this name.
            using var client = new NamedPipeClientStream(
                ".",
                CallbackPipeName,
                PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Blocks for up to 3000 ms. If no server is waiting, for example because the first
            // instance is still handling another client, this throws and the catch below logs it.
            client.Connect(timeout: 3000);

            // The server reads exactly one line, so a link containing a line break would arrive
            // cut off at the first break.
            using var writer = new StreamWriter(client);
            writer.WriteLine(callbackUrl);
            writer.Flush();
            // Only the length is logged, so the code in the link stays out of the log.
            Logger.Log($"SingleInstanceCoordinator: forwarded callback URL to first instance ({callbackUrl.Length} chars)");
        }
        catch (Exception ex)
        {
            Logger.LogException("SingleInstanceCoordinator.SendToFirstInstance", ex);
        }
    }

    /// <summary>Starts the named-pipe server loop on a background task. No-op for non-first instances.</summary>
    public void StartCallbackServer()
    {
        if (!_isFirstInstance)
        {
            return;
        }

        _pipeServerCancellation = new CancellationTokenSource();
        var serverCancellationToken = _pipeServerCancellation.Token;

        _ = Task.Run(async () =>
        {
            while (!serverCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A new server stream is built for each message, with at most one instance, so
                    // clients are served strictly one after another.
                    var pipeServer = new NamedPipeServerStream(
                        CallbackPipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly);
                    try
                    {
                        // Cancellation from Dispose surfaces here as OperationCanceledException,
                        // which ends the loop.
                        await pipeServer.WaitForConnectionAsync(serverCancellationToken);
                        using var reader = new StreamReader(pipeServer);
                        var callbackUrl = await reader.ReadLineAsync(serverCancellationToken);
                        // A client that closes without writing yields null, and blank lines are
                        // dropped without raising the event.
                        if (!string.IsNullOrWhiteSpace(callbackUrl))
                        {
                            Logger.Log("SingleInstanceCoordinator: received callback URL from pipe");
                            // Handlers run on this pool thread and must move to the WPF dispatcher
                            // before touching UI objects. An exception from a handler lands in the
                            // general catch, which logs it and waits one second.
                            CallbackUrlReceived?.Invoke(callbackUrl);
                        }
                    }
                    finally
                    {
                        // Disposing after every message frees the single allowed pipe instance, so
                        // the next iteration can create it again.
                        await pipeServer.DisposeAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogException("SingleInstanceCoordinator pipe server loop", ex);
                    // Back off briefly before retrying so a persistent error doesn't tight-loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), serverCancellationToken); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, serverCancellationToken);
    }

    public void Dispose()
    {
        // Cancel comes first so that the pending wait or delay in the loop ends before the token
        // source is disposed.
        _pipeServerCancellation?.Cancel();
        _pipeServerCancellation?.Dispose();
        if (_isFirstInstance)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Mutex wasn't actually held by this thread — safe to ignore.
            }
        }
        // Once every handle to the mutex is closed, the name is free and the next launch sees
        // itself as first.
        _singleInstanceMutex.Dispose();
    }
}

/*
 * Streams microphone audio to a speech-to-text websocket and returns the recognised text when
 * dictation ends. StartAsync obtains a token (cached for reuse), connects the socket, and builds a
 * capture chain that buffers device audio, downmixes to mono, resamples to 16 kHz and converts to
 * 16-bit PCM; a send pump and a receive loop then run on their own tasks over one
 * StreamingSession. FinishAsync must follow StartAsync: it stops capture, lets buffered audio
 * drain, asks the server to terminate, waits briefly for final messages, tears everything down and
 * joins committed turns with any pending partial text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using QuateBex.Core.Abstractions;

namespace QuateBex.Audio;

public sealed class WasapiAssemblyAiTranscriber : IVoiceTranscriber
{
    /// <summary>
    /// Tokens younger than this are reused by GetReusableTranscribeTokenAsync instead of being
    /// fetched again.
    /// </summary>
    private static readonly TimeSpan TranscribeTokenReuseWindow = TimeSpan.FromSeconds(420);
    /// <summary>
    /// Upper bound FinishAsync waits for the receive loop after sending Terminate; whatever text
    /// has arrived by then is returned.
    /// </summary>
    private static readonly TimeSpan TerminateDrainTimeout = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Upper bound FinishAsync waits for the microphone buffer to empty after recording stops.
    /// </summary>
    private static readonly TimeSpan CapturedAudioFlushTimeout = TimeSpan.FromMilliseconds(300);
    private readonly ITurnClient turnClient;
    private readonly object transcribeTokenCacheLock = new();

    /// <summary>
    /// The base address comes from an environment variable when set, otherwise a built-in default;
    /// the query fixes 16 kHz pcm_s16le audio to match the capture chain, and ends with "token=" so
    /// the escaped token can be appended directly in StartAsync.
    /// </summary>
    private static readonly string AssemblyAiWebsocketUrlPrefix =
        (Environment.GetEnvironmentVariable("QUATEBEX_STT_URL") ?? "wss://streaming.assemblyai.com/v3/ws") + "?" +
        "sample_rate=16000&encoding=pcm_s16le&format_turns=true&speech_model=u3-rt-pro" +
        "&token=";

    private const int TargetSampleRate = 16000;
    /// <summary>
    /// 16000 samples per second at 2 bytes each is 32000 bytes per second, so 1600 bytes is 800
    /// samples.
    /// </summary>
    private const int OutgoingAudioFrameSizeBytes = 1_600; // ~50ms of 16kHz PCM16 mono per send

    /// <summary>
    /// Guarded by transcribeTokenCacheLock together with the fetch time below.
    /// </summary>
    private string? cachedTranscribeToken;
    private DateTimeOffset cachedTranscribeTokenFetchedAt;
    /// <summary>
    /// Assigned only after StartAsync has fully succeeded, and cleared by FinishAsync or by the
    /// next StartAsync.
    /// </summary>
    private StreamingSession? activeStreamingSession;

    /// <summary>
    /// Holds everything for one dictation so the pump, receive loop and teardown act on the same
    /// objects even after activeStreamingSession moves on.
    /// </summary>
    private sealed class StreamingSession
    {
        public ClientWebSocket? WebSocket;
        public WasapiCapture? MicrophoneCapture;
        public BufferedWaveProvider? BufferedMicrophoneAudio;
        public IWaveProvider? OutgoingPcm16Audio;
        public Task? AudioSendPumpTask;
        public Task? ReceiveLoopTask;
        /// <summary>
        /// Set from HandleIncomingServerMessage when a Termination message arrives; the receive
        /// loop exits after finishing that message.
        /// </summary>
        public volatile bool TerminationMessageReceived;
        public readonly CancellationTokenSource PumpCancellation = new();
        public readonly object TranscriptLock = new();
        /// <summary>
        /// Both transcript fields are read and written only under TranscriptLock, since the receive
        /// loop updates them while FinishAsync reads them.
        /// </summary>
        public readonly List<string> CommittedTurnTranscripts = new();
        public string LatestPartialTranscript = string.Empty;

        public string ComposeCombinedTranscript()
        {
            lock (TranscriptLock)
            {
                List<string> parts = new(CommittedTurnTranscripts);
                if (LatestPartialTranscript.Length > 0)
                    parts.Add(LatestPartialTranscript);
                return string.Join(' ', parts).Trim();
            }
        }
    }

    public WasapiAssemblyAiTranscriber(ITurnClient turnClient)
    {
        this.turnClient = turnClient;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        TearDownAbandonedSessionIfAny();

        StreamingSession streamingSession = new();
        try
        {
            string? transcribeToken = await GetReusableTranscribeTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(transcribeToken))
                throw new InvalidOperationException("No transcribe token from the worker.");

            streamingSession.WebSocket = new ClientWebSocket();
            Uri websocketUri = new(
                AssemblyAiWebsocketUrlPrefix + Uri.EscapeDataString(transcribeToken));
            await streamingSession.WebSocket.ConnectAsync(websocketUri, cancellationToken).ConfigureAwait(false);

            streamingSession.MicrophoneCapture = new WasapiCapture();
            WaveFormat captureFormat = streamingSession.MicrophoneCapture.WaveFormat;
            // Holds up to 10 seconds; on overflow old audio is discarded rather than throwing, and
            // with ReadFully off a read returns only what is buffered, so the pump sees zero bytes
            // instead of padded silence when nothing is waiting.
            streamingSession.BufferedMicrophoneAudio = new BufferedWaveProvider(captureFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(10),
                DiscardOnBufferOverflow = true,
                ReadFully = false,
            };

            // Converts the device's native format to float samples so downmixing and resampling
            // can work on it.
            ISampleProvider floatSamples = streamingSession.BufferedMicrophoneAudio.ToSampleProvider();
            if (captureFormat.Channels == 2)
            {
                floatSamples = new StereoToMonoSampleProvider(floatSamples);
            }
            else if (captureFormat.Channels != 1)
            {
                // Thrown inside the try, so the partly built session is torn down before the
                // caller sees it.
                throw new NotSupportedException(
                    $"Capture device reports {captureFormat.Channels} channels; only mono and stereo microphones are supported.");
            }

            WdlResamplingSampleProvider resampled = new(floatSamples, TargetSampleRate);
            // Converts the float samples back to 16-bit little-endian PCM, the encoding named in
            // the socket URL.
            streamingSession.OutgoingPcm16Audio = new SampleToWaveProvider16(resampled);

            // Runs on the capture thread; it only fills the buffer, and the pump task drains it
            // through the conversion chain.
            streamingSession.MicrophoneCapture.DataAvailable += (_, dataAvailableArguments) =>
            {
                try
                {
                    streamingSession.BufferedMicrophoneAudio?.AddSamples(
                        dataAvailableArguments.Buffer,
                        0,
                        dataAvailableArguments.BytesRecorded);
                }
                catch (Exception)
                {
                    // One bad frame is not worth crashing capture over.
                }
            };

            streamingSession.MicrophoneCapture.StartRecording();

            // The pump and the receive loop get their own tasks so neither blocks StartAsync or
            // each other.
            streamingSession.AudioSendPumpTask = Task.Run(() => RunAudioSendPumpAsync(streamingSession));
            streamingSession.ReceiveLoopTask = Task.Run(() => RunReceiveLoopAsync(streamingSession));

            activeStreamingSession = streamingSession;
        }
        catch (Exception)
        {
            // Any failure while starting leaves no active session behind and reaches the caller.
            streamingSession.PumpCancellation.Cancel();
            // Also cancels again and aborts the socket, which ends any task already started.
            TearDownSessionResources(streamingSession);
            activeStreamingSession = null;
            throw;
        }
    }

    public async Task<string?> FinishAsync(CancellationToken cancellationToken)
    {
        // The session is detached before any await so a repeated FinishAsync or a new StartAsync
        // cannot act on it; with no session the result is an empty string.
        StreamingSession? streamingSession = activeStreamingSession;
        activeStreamingSession = null;
        if (streamingSession is null)
            return string.Empty;

        try
        {
            try
            {
                streamingSession.MicrophoneCapture?.StopRecording();
            }
            catch (Exception)
            {
                // Continue toward terminate / drain so existing partial or committed text still ships.
            }

            // Give the last captured audio a short window to reach the socket before
            // terminating; otherwise the tail of what the user just said can get clipped.
            DateTimeOffset flushDeadline = DateTimeOffset.UtcNow + CapturedAudioFlushTimeout;
            // Buffered bytes fall to zero once the pump has read them, possibly into a partly
            // filled frame; the pump sends that remainder after cancellation below. Polling every
            // 20 ms, this gives at most about 15 checks.
            while (DateTimeOffset.UtcNow < flushDeadline
                   && (streamingSession.BufferedMicrophoneAudio?.BufferedBytes ?? 0) > 0)
            {
                await Task.Delay(20).ConfigureAwait(false);
            }

            // Cancelling makes the pump leave its loop and send any partial frame; waiting up to
            // 500 ms gives that final send a chance before Terminate goes out.
            streamingSession.PumpCancellation.Cancel();
            if (streamingSession.AudioSendPumpTask is not null)
            {
                await Task
                    .WhenAny(
                        streamingSession.AudioSendPumpTask,
                        Task.Delay(TimeSpan.FromMilliseconds(500)))
                    .ConfigureAwait(false);
            }

            ClientWebSocket? webSocket = streamingSession.WebSocket;
            if (webSocket is not null && webSocket.State == WebSocketState.Open)
            {
                try
                {
                    // Sent without a token so the request still goes out when the caller's token
                    // has been cancelled.
                    byte[] terminateBytes = Encoding.UTF8.GetBytes("{\"type\":\"Terminate\"}");
                    await webSocket
                        .SendAsync(
                            new ArraySegment<byte>(terminateBytes),
                            WebSocketMessageType.Text,
                            endOfMessage: true,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Continue toward the drain wait; ComposeCombinedTranscript below still
                    // returns whatever was already committed.
                }
            }

            if (streamingSession.ReceiveLoopTask is not null)
            {
                // The receive loop ends on a Termination message, a close, or a socket error; the
                // timeout covers a server that never replies.
                await Task
                    .WhenAny(
                        streamingSession.ReceiveLoopTask,
                        Task.Delay(TerminateDrainTimeout))
                    .ConfigureAwait(false);
            }

            // An incomplete drain is not fatal —
            // ComposeCombinedTranscript below returns whatever committed text already arrived.
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs whether or not the drain succeeded, so the device and socket are released on
            // every path.
            TearDownSessionResources(streamingSession);
        }

        // The transcript lives in the session object, so it is still readable after teardown.
        return streamingSession.ComposeCombinedTranscript();
    }

    /// <summary>
    /// Sends audio in fixed 1600-byte binary frames until cancelled or the socket stops being open.
    /// </summary>
    private static async Task RunAudioSendPumpAsync(StreamingSession streamingSession)
    {
        byte[] outgoingFrame = new byte[OutgoingAudioFrameSizeBytes];
        int outgoingFrameFilledBytes = 0;
        CancellationToken pumpCancellationToken = streamingSession.PumpCancellation.Token;

        try
        {
            while (!pumpCancellationToken.IsCancellationRequested)
            {
                ClientWebSocket? webSocket = streamingSession.WebSocket;
                if (webSocket is null || webSocket.State != WebSocketState.Open)
                    break;

                // Reading at the filled offset lets one frame be built across several reads, for
                // example 1000 bytes and then 600.
                int bytesRead = streamingSession.OutgoingPcm16Audio?.Read(
                    outgoingFrame,
                    outgoingFrameFilledBytes,
                    outgoingFrame.Length - outgoingFrameFilledBytes) ?? 0;

                if (bytesRead <= 0)
                {
                    // Passing the token lets cancellation interrupt the wait by throwing, which
                    // leaves the loop through the catch below.
                    await Task.Delay(10, pumpCancellationToken).ConfigureAwait(false);
                    continue;
                }

                outgoingFrameFilledBytes += bytesRead;
                if (outgoingFrameFilledBytes >= outgoingFrame.Length)
                {
                    await webSocket
                        .SendAsync(
                            new ArraySegment<byte>(outgoingFrame, 0, outgoingFrame.Length),
                            WebSocketMessageType.Binary,
                            endOfMessage: true,
                            pumpCancellationToken)
                        .ConfigureAwait(false);
                    outgoingFrameFilledBytes = 0;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path.
        }
        catch (Exception)
        {
            // Nothing useful to recover mid-dictation; FinishAsync still returns whatever committed so far.
        }

        // A partly filled frame holds the tail of the speech, so it is sent before the pump ends.
        ClientWebSocket? closingWebSocket = streamingSession.WebSocket;
        // Checked after the loop so the tail is sent whichever way the loop ended.
        if (outgoingFrameFilledBytes > 0 && closingWebSocket?.State == WebSocketState.Open)
        {
            try
            {
                await closingWebSocket
                    .SendAsync(
                        new ArraySegment<byte>(outgoingFrame, 0, outgoingFrameFilledBytes),
                        WebSocketMessageType.Binary,
                        endOfMessage: true,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // FinishAsync still returns whatever committed so far.
            }
        }
    }

    /// <summary>
    /// Collects message fragments until the end of each message and passes complete text messages
    /// to HandleIncomingServerMessage.
    /// </summary>
    private static async Task RunReceiveLoopAsync(StreamingSession streamingSession)
    {
        byte[] receiveBuffer = new byte[16_384];
        using MemoryStream incomingMessageBytes = new();

        try
        {
            while (true)
            {
                ClientWebSocket? webSocket = streamingSession.WebSocket;
                if (webSocket is null || webSocket.State != WebSocketState.Open)
                    break;

                // No token is passed; teardown aborting the socket makes a pending receive fail,
                // and the catch below ends the loop.
                WebSocketReceiveResult receiveResult = await webSocket.ReceiveAsync(
                    new ArraySegment<byte>(receiveBuffer),
                    CancellationToken.None).ConfigureAwait(false);

                if (receiveResult.MessageType == WebSocketMessageType.Close)
                    break;

                // A message may arrive in several fragments, so bytes are accumulated until
                // EndOfMessage.
                incomingMessageBytes.Write(receiveBuffer, 0, receiveResult.Count);

                if (receiveResult.EndOfMessage)
                {
                    if (receiveResult.MessageType == WebSocketMessageType.Text)
                    {
                        // GetBuffer with the stream length decodes the collected bytes without
                        // copying them out first.
                        string messageText = Encoding.UTF8.GetString(
                            incomingMessageBytes.GetBuffer(),
                            0,
                            (int)incomingMessageBytes.Length);
                        HandleIncomingServerMessage(streamingSession, messageText);
                    }

                    // Non-text messages are dropped here; resetting the length reuses the stream
                    // for the next message.
                    incomingMessageBytes.SetLength(0);

                    if (streamingSession.TerminationMessageReceived)
                        break;
                }
            }
        }
        catch (Exception)
        {
            // Nothing useful to recover mid-dictation; FinishAsync still returns whatever committed so far.
        }
    }

    /// <summary>
    /// A Turn with end_of_turn true appends its non-empty text to the committed list and clears the
    /// partial; any other Turn replaces the partial. Termination sets the flag; Error and unknown
    /// types change nothing.
    /// </summary>
    private static void HandleIncomingServerMessage(StreamingSession streamingSession, string messageText)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(messageText);
            JsonElement rootElement = document.RootElement;
            // Messages that are not objects or lack a type are ignored.
            if (rootElement.ValueKind != JsonValueKind.Object
                || !rootElement.TryGetProperty("type", out JsonElement typeElement))
                return;

            string messageType = typeElement.GetString() ?? string.Empty;

            if (string.Equals(messageType, "Turn", StringComparison.OrdinalIgnoreCase))
            {
                string transcriptText = rootElement.TryGetProperty("transcript", out JsonElement transcriptElement)
                    ? (transcriptElement.GetString() ?? string.Empty).Trim()
                    : string.Empty;

                bool isEndOfTurn = rootElement.TryGetProperty("end_of_turn", out JsonElement endOfTurnElement)
                                   && endOfTurnElement.ValueKind == JsonValueKind.True;

                lock (streamingSession.TranscriptLock)
                {
                    if (isEndOfTurn)
                    {
                        if (transcriptText.Length > 0)
                            streamingSession.CommittedTurnTranscripts.Add(transcriptText);
                        streamingSession.LatestPartialTranscript = string.Empty;
                    }
                    else
                    {
                        streamingSession.LatestPartialTranscript = transcriptText;
                    }
                }
            }
            else if (string.Equals(messageType, "Termination", StringComparison.OrdinalIgnoreCase))
            {
                streamingSession.TerminationMessageReceived = true;
            }
            else if (string.Equals(messageType, "Error", StringComparison.OrdinalIgnoreCase))
            {
                // Nothing to recover at the transport level; FinishAsync still falls back to whatever transcript we already committed.
            }
        }
        catch (JsonException)
        {
            // Malformed message from the server; ignore and keep listening rather than abandoning the dictation mid-stream.
        }
    }

    /// <summary>
    /// A fetch failure or empty token yields null or empty, which StartAsync turns into an
    /// InvalidOperationException; only non-empty tokens are cached.
    /// </summary>
    private async Task<string?> GetReusableTranscribeTokenAsync(CancellationToken cancellationToken)
    {
        // The fetch must happen outside the lock because a lock cannot be held across an await.
        lock (transcribeTokenCacheLock)
        {
            bool tokenIsFreshEnough = !string.IsNullOrEmpty(cachedTranscribeToken)
                && (DateTimeOffset.UtcNow - cachedTranscribeTokenFetchedAt) < TranscribeTokenReuseWindow;
            if (tokenIsFreshEnough)
                return cachedTranscribeToken;
        }

        string? freshToken;
        try
        {
            freshToken = await turnClient.FetchTranscribeTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }

        // Two concurrent callers may both fetch; the later one overwrites the cache.
        if (!string.IsNullOrEmpty(freshToken))
        {
            lock (transcribeTokenCacheLock)
            {
                cachedTranscribeToken = freshToken;
                cachedTranscribeTokenFetchedAt = DateTimeOffset.UtcNow;
            }
        }

        return freshToken;
    }

    /// <summary>
    /// Called at the start of StartAsync so a session that never reached FinishAsync releases its
    /// microphone and socket before a new one opens.
    /// </summary>
    private void TearDownAbandonedSessionIfAny()
    {
        // If a previous session was never finished, its device handle and pump task
        // need to go down cleanly rather than leaking.
        StreamingSession? previousSession = activeStreamingSession;
        activeStreamingSession = null;
        if (previousSession is null)
            return;

        try
        {
            previousSession.MicrophoneCapture?.StopRecording();
        }
        catch (Exception)
        {
            // The session is being replaced either way.
        }

        previousSession.PumpCancellation.Cancel();
        TearDownSessionResources(previousSession);
    }

    /// <summary>
    /// Cancels again (a no-op if already cancelled), then disposes capture and aborts and disposes
    /// the socket, each in its own try so one failure does not stop the rest.
    /// </summary>
    private static void TearDownSessionResources(StreamingSession streamingSession)
    {
        streamingSession.PumpCancellation.Cancel();

        try
        {
            streamingSession.MicrophoneCapture?.Dispose();
        }
        catch (Exception)
        {
            // Finishing a close is never fatal.
        }

        try
        {
            streamingSession.WebSocket?.Abort();
            streamingSession.WebSocket?.Dispose();
        }
        catch (Exception)
        {
            // Finishing a close is never fatal.
        }

        // Disposed last, after every step that calls Cancel.
        streamingSession.PumpCancellation.Dispose();
    }
}

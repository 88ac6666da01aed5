using System.Text.RegularExpressions;
using QuateBex.Core.Abstractions;
using QuateBex.Core.Candidates;
using QuateBex.Core.Protocol;
using QuateBex.Core.Tts;

namespace QuateBex.Core.Turn;

/// <summary>
/// Drives one voice-to-overlay turn: capture → /resolve-turn → speak → paint the cue.
///
/// Two invariants the whole feature depends on:
///   1. Speech starts before cue rendering finishes, so the voice never waits on overlay paint.
///   2. A new turn always supersedes the previous one: <see cref="ITtsPlayer.Stop"/> kills any speech
///      still draining and <see cref="IOverlayPresenter.ClearAnnotations"/> wipes the stale cue.
///
/// Speech failures are swallowed — a silent coach is strictly better than a crashed overlay —
/// but cancellation always propagates so a superseded turn never starts.
/// </summary>
public sealed partial class TurnOrchestrator
{
    private readonly ITurnClient _turnClient;
    private readonly IScreenCapturer _screenCapturer;
    private readonly ICandidateSource _candidateSource;
    private readonly ITtsPlayer _ttsPlayer;
    private readonly IOverlayPresenter _overlayPresenter;
    private readonly TtsPlaybackPolicy _playbackPolicy;
    private readonly SessionIdentity _sessionIdentity;

    // Short delay while waiting on in-flight TTS.
    private static readonly TimeSpan PreservedLinePollInterval = TimeSpan.FromMilliseconds(100);
    private static readonly Regex SpeechTagPattern = new(
        @"\[(?:pause|long-pause)\]|</?(?:whisper|soft|slow)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CollapsedWhitespacePattern = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>Maximum number of context entries (user and assistant lines) kept for context.</summary>
    public const int RecentContextMaxEntries = 6;

    private const string ProductionVisualFallbackProvider = "openai";
    private const string ProductionVisualFallbackModel = "gpt-5.5";

    public TurnOrchestrator(
        ITurnClient turnClient,
        IScreenCapturer screenCapturer,
        ICandidateSource candidateSource,
        ITtsPlayer ttsPlayer,
        IOverlayPresenter overlayPresenter,
        TtsPlaybackPolicy playbackPolicy,
        SessionIdentity sessionIdentity)
    {
        _turnClient = turnClient;
        _screenCapturer = screenCapturer;
        _candidateSource = candidateSource;
        _ttsPlayer = ttsPlayer;
        _overlayPresenter = overlayPresenter;
        _playbackPolicy = playbackPolicy;
        _sessionIdentity = sessionIdentity;
    }

    /// <summary>Fired with the display text of each line the assistant says.</summary>
    public event Action<string>? AssistantSaid;

    private readonly object _turnStateLock = new();

    // Bounded rolling context buffer (user + assistant alternating). Guarded by _turnStateLock.
    private readonly List<RecentContextTurn> _recentContextRingBuffer = new();

    // Client-side session memory hypothesis, kept for the life of this instance.
    private readonly GoalMemoryState _goalMemoryState = new();

    // "What you see changed vs your last turn" diff anchor. Guarded by _turnStateLock.
    private string? _previousTurnObserveText;

    // Monotonically increasing counter bumped once at the entry of every RunTurnAsync.
    // Only the latest turn may paint status/cue onto the overlay UI on its way out.
    private long _latestTurnToken;

    /// <summary>Fired with a status keyword ("thinking" / "speaking" / "idle" / "error:CODE") for UI status text.</summary>
    public event Action<string>? StatusChanged;

    public async Task RunTurnAsync(string userMessage, string inputSource, CancellationToken cancellationToken)
    {
        long thisTurnToken = Interlocked.Increment(ref _latestTurnToken);

        try
        {
            await RunTurnCoreAsync(userMessage, inputSource, thisTurnToken, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A superseded turn — swallow quietly.
        }
        catch (Exception exception)
        {
            StatusChanged?.Invoke("error:" + exception.GetType().Name);
        }
    }

    private async Task RunTurnCoreAsync(string userMessage, string inputSource, long thisTurnToken, CancellationToken cancellationToken)
    {
        StatusChanged?.Invoke("thinking");
        _overlayPresenter.ClearAnnotations();
        _sessionIdentity.BeginTurn();

        string traceId = Guid.NewGuid().ToString().ToLowerInvariant();

        // coach_check/synthetic turns must NOT supersede — coaching may still be speaking.
        bool isSyntheticCheckTurn = IsSyntheticCheckTurn(userMessage, inputSource);
        if (isSyntheticCheckTurn)
        {
            _playbackPolicy.SyntheticCheckTurnStarted();
        }
        else
        {
            _playbackPolicy.UserTurnStarted();
            _ttsPlayer.Stop();
        }

        CapturedScreen turnScreenshot = await _screenCapturer.CaptureTurnScreenshotAsync(cancellationToken);
        string screenshotBase64 = Convert.ToBase64String(turnScreenshot.JpegBytes);

        RecentContextTurn[] recentContextSnapshot = SnapshotRecentContext();
        var memoryHypothesisSnapshot = _goalMemoryState.ToMemoryHypothesis();
        string? previousObserveSnapshot;
        lock (_turnStateLock)
        {
            previousObserveSnapshot = _previousTurnObserveText;
        }

        // Candidates and observation are independent of each other and of the primary /resolve-turn
        // model call, so they run concurrently instead of one after the other.
        // The user-facing turn never fails because of either path.
        Task<CandidateLayerResult> candidateLayerTask = BuildCandidateLayerAsync(
            userMessage, traceId, turnScreenshot, recentContextSnapshot, cancellationToken);
        Task<string?> screenObservationTask = FetchScreenObservationAsync(
            traceId, screenshotBase64, userMessage, cancellationToken);
        await Task.WhenAll(candidateLayerTask, screenObservationTask);

        CandidateLayerResult candidateLayer = await candidateLayerTask;
        string? screenObservation = await screenObservationTask;

        TurnResponse? response = await _turnClient.ResolveTurnAsync(
            BuildTurnRequest(forceWebGrounding: false),
            cancellationToken);
        if (response is null)
        {
            EmitTurnFailure(cancellationToken);
            return;
        }

        // Staged-grounding path: turn 1 came back research_handoff. Speak the handoff line
        // immediately (fail-open, exactly like the normal say path), then ONE forced-grounding
        // /resolve-turn. The handoff speech overlaps the grounded resolution.
        if (response.ResearchHandoff is not null)
        {
            Task handoffSpeechTask = Task.CompletedTask;
            string? handoffSayText = response.ResearchHandoff.Say;
            if (!string.IsNullOrWhiteSpace(handoffSayText))
            {
                AssistantSaid?.Invoke(StripSpeechTagsForDisplay(handoffSayText));
                handoffSpeechTask = SpeakLineFailOpenAsync(handoffSayText, cancellationToken);
            }

            StatusChanged?.Invoke("researching");
            TurnResponse? groundedResponse = await _turnClient.ResolveTurnAsync(
                BuildTurnRequest(forceWebGrounding: true),
                cancellationToken);

            await SwallowFailuresAsync(handoffSpeechTask);

            if (groundedResponse is null)
            {
                EmitTurnFailure(cancellationToken);
                return;
            }

            response = groundedResponse;
        }

        // Only a successfully resolved turn mutates cross-turn context.
        string rawSayText = response.Say ?? "";
        string sayText = StripSpeechTagsForDisplay(rawSayText);
        lock (_turnStateLock)
        {
            _previousTurnObserveText = string.IsNullOrWhiteSpace(response.Observe) ? null : response.Observe;
            _goalMemoryState.Apply(response.Memory);
            AppendRecentContextLocked("user", userMessage);
            if (sayText.Length > 0)
            {
                AppendRecentContextLocked("assistant", sayText);
            }
        }

        if (sayText.Length > 0)
        {
            AssistantSaid?.Invoke(sayText);
        }

        // Start cue rendering immediately, regardless of the speech path below: the visual path
        // must never be held behind speech latency or blocked by a line that never becomes audible.
        Task cueRenderTask = RenderCueFailOpenAsync(
            response, candidateLayer.Candidates, turnScreenshot, thisTurnToken, cancellationToken);

        // The playback policy decides whether this line waits for the current one to finish.
        if (rawSayText.Trim().Length > 0)
        {
            await AwaitPreservedInFlightLineIfRequiredAsync(cancellationToken);
            _playbackPolicy.ResponseSpeechStarted();
            StatusChanged?.Invoke("speaking");
            await SpeakLineFailOpenAsync(rawSayText, cancellationToken);
        }

        await SwallowFailuresAsync(cueRenderTask);
        cancellationToken.ThrowIfCancellationRequested();
        if (Interlocked.Read(ref _latestTurnToken) == thisTurnToken)
        {
            StatusChanged?.Invoke("idle");
        }

        TurnRequest BuildTurnRequest(bool forceWebGrounding)
        {
            return new TurnRequest
            {
                TraceId = traceId,
                ScreenshotBase64 = screenshotBase64,
                DisplayWidthInPixels = turnScreenshot.PixelWidth,
                DisplayHeightInPixels = turnScreenshot.PixelHeight,
                UserMessage = userMessage,
                InputSource = inputSource,
                RecentContext = recentContextSnapshot,
                MemoryHypothesis = memoryHypothesisSnapshot,
                PreviousObserve = previousObserveSnapshot,
                PointCandidates = candidateLayer.Candidates.Count > 0 ? candidateLayer.Candidates : null,
                AlreadyActiveControlLabels = candidateLayer.AlreadyActiveControlLabels.Count > 0
                    ? candidateLayer.AlreadyActiveControlLabels
                    : null,
                ScreenObservation = screenObservation,
                SelectedSkillIds = candidateLayer.SelectedSkillIds.Count > 0 ? candidateLayer.SelectedSkillIds : null,
                PrepassStuckSignal = candidateLayer.ConversationStuck,
                VisualFallbackProvider = ProductionVisualFallbackProvider,
                VisualFallbackModel = ProductionVisualFallbackModel,
                // Set only on the one-shot re-call after a research handoff.
                ForceWebGrounding = forceWebGrounding ? true : null
            };
        }
    }

    private static bool IsSyntheticCheckTurn(string userMessage, string inputSource)
    {
        // Coach steps are self-advances, not a user interruption.
        return inputSource.StartsWith("coach_check", StringComparison.OrdinalIgnoreCase) ||
               userMessage.StartsWith("I just clicked", StringComparison.Ordinal);
    }

    private async Task AwaitPreservedInFlightLineIfRequiredAsync(CancellationToken cancellationToken)
    {
        if (!_playbackPolicy.MustAwaitInFlightLine(_ttsPlayer.IsPlaying))
        {
            return;
        }

        while (_ttsPlayer.IsPlaying)
        {
            await Task.Delay(PreservedLinePollInterval, cancellationToken);
        }

        await Task.Delay(TtsPlaybackPolicy.IntermediateTurnLeadInGap, cancellationToken);
    }

    private async Task SpeakLineFailOpenAsync(string rawSayText, CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<string> textChunks = TtsChunkSplitter.Split(rawSayText);
            if (textChunks.Count == 0)
            {
                return;
            }

            // Synthesize all segments concurrently — sequential awaits would add dead air between sentences.
            List<Task<byte[]?>> synthesisTasks = textChunks
                .Select(chunkText => _turnClient.SynthesizeSpeechAsync(new TtsRequest { Text = chunkText }, cancellationToken))
                .ToList();
            await _ttsPlayer.PlayChunksAsync(synthesisTasks, _playbackPolicy.CurrentGeneration, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Fail-open TTS must NOT swallow a real cancel — that would let a superseded/hidden
            // turn keep painting status/cue after it was told to stop.
            throw;
        }
#pragma warning disable CA1031 // fail-open: a remote TTS fault must never block the user seeing the cue.
        catch
        {
            // Voice is best-effort — the on-screen cue still lands.
        }
#pragma warning restore CA1031
    }

    private void EmitTurnFailure(CancellationToken cancellationToken)
    {
        WorkerTurnClient.TurnFailure? failure = (_turnClient as WorkerTurnClient)?.LastTurnFailure;
        if (cancellationToken.IsCancellationRequested || failure?.WasCancelled == true)
        {
            // Superseded / locally cancelled — a new turn owns the overlay; stay silent.
            return;
        }

        string failureCode = failure?.WorkerErrorCode
                             ?? failure?.HttpStatusCode?.ToString()
                             ?? "network";
        StatusChanged?.Invoke("error:" + failureCode);
        AssistantSaid?.Invoke(UserFacingTurnFailureLine(failure?.HttpStatusCode));
    }

    public static string UserFacingTurnFailureLine(int? httpStatusCode) => httpStatusCode switch
    {
        401 => "Your session expired — please sign in again, then ask me once more.",
        402 => "You need an active QuateBex subscription for this — open the panel to manage your plan.",
        429 => "You've reached this month's usage limit, so I can't run this request right now.",
        null => "I couldn't reach the QuateBex server — check your internet connection and try again.",
        _ => $"The QuateBex server had a problem with that request (HTTP {httpStatusCode}) — please try again.",
    };

    public static string StripSpeechTagsForDisplay(string sayText)
    {
        if (string.IsNullOrEmpty(sayText))
        {
            return "";
        }

        string withoutTags = SpeechTagPattern.Replace(sayText, " ");
        return CollapsedWhitespacePattern.Replace(withoutTags, " ").Trim();
    }

    private RecentContextTurn[] SnapshotRecentContext()
    {
        lock (_turnStateLock)
        {
            return _recentContextRingBuffer.ToArray();
        }
    }

    private void AppendRecentContextLocked(string role, string text)
    {
        _recentContextRingBuffer.Add(new RecentContextTurn { Role = role, Text = text });
        while (_recentContextRingBuffer.Count > RecentContextMaxEntries)
        {
            _recentContextRingBuffer.RemoveAt(0);
        }
    }

    /// <summary>
    /// Builds the candidate layer for one turn. Every failure mode returns an empty result —
    /// placement gracefully degrades when the prepass has no credits or times out.
    ///
    /// The prepass output also selects the skills sent to /resolve-turn as SelectedSkillIds.
    /// </summary>
    private async Task<CandidateLayerResult> BuildCandidateLayerAsync(
        string userMessage,
        string traceId,
        CapturedScreen turnScreenshot,
        IReadOnlyList<RecentContextTurn> recentContextSnapshot,
        CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<ControlNode> harvestedControls = await _candidateSource.HarvestAsync(cancellationToken);
            if (harvestedControls.Count == 0)
            {
                return CandidateLayerResult.Empty;
            }

            string[] harvestedLabels = harvestedControls
                .Select(control => control.Label)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct()
                .Take(120)
                .ToArray();

            PointKeywordResponse? prepass = await _turnClient.ResolvePointKeywordsAsync(
                new PointKeywordRequest
                {
                    TraceId = traceId,
                    UserMessage = userMessage,
                    // The prepass selects keywords with the same prior-turn context the
                    // worker model gets, so "what about that one?" resolves to a real control.
                    RecentContext = recentContextSnapshot
                        .Select(contextTurn => $"{contextTurn.Role}: {contextTurn.Text}")
                        .ToArray(),
                    CandidateLabels = harvestedLabels
                },
                cancellationToken);

            double candidateBoxScale = turnScreenshot.CaptureRectWidth > 0
                ? (double)turnScreenshot.PixelWidth / turnScreenshot.CaptureRectWidth
                : 1.0;
            CandidatePipeline.PipelineResult pipelineResult = CandidatePipeline.Build(
                harvestedControls,
                prepass?.Keywords ?? Array.Empty<string>(),
                (turnScreenshot.CaptureRectX, turnScreenshot.CaptureRectY, turnScreenshot.CaptureRectWidth, turnScreenshot.CaptureRectHeight),
                candidateBoxScale);
            string[] retrievalSkillIds = (prepass?.SkillIds ?? Array.Empty<string>())
                .Where(skillId => !string.IsNullOrWhiteSpace(skillId))
                .Take(2)
                .ToArray();
            return new CandidateLayerResult(
                pipelineResult.Candidates,
                pipelineResult.AlreadyActiveControlLabels,
                retrievalSkillIds,
                prepass?.ConversationStuck);
        }
#pragma warning disable CA1031 // fail-open: a candidate-layer fault must never block /resolve-turn.
        catch
        {
            return CandidateLayerResult.Empty;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// The verbatim "What you see" passage from /resolve-observe-screen. Observe failure or any error downgrades
    /// to null so the plain turn still resolves.
    /// </summary>
    private async Task<string?> FetchScreenObservationAsync(
        string traceId,
        string screenshotBase64,
        string userMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            ScreenObservationResponse? observationResponse = await _turnClient.ObserveScreenAsync(
                new ScreenObservationRequest
                {
                    TraceId = traceId,
                    ScreenshotBase64 = screenshotBase64,
                    UserMessage = userMessage
                },
                cancellationToken);
            return string.IsNullOrWhiteSpace(observationResponse?.Observation)
                ? null
                : observationResponse.Observation;
        }
#pragma warning disable CA1031 // fail-open: observation is an enhancement, never a dependency ("observe never fails a turn")
        catch
        {
            return null;
        }
#pragma warning restore CA1031
    }

    private static async Task SwallowFailuresAsync(Task task)
    {
        try
        {
            await task;
        }
#pragma warning disable CA1031 // fail-open: a background speech or cue fault must never fail the turn.
        catch
        {
        }
#pragma warning restore CA1031
    }

    private sealed record CandidateLayerResult(
        IReadOnlyList<PointCandidate> Candidates,
        IReadOnlyList<string> AlreadyActiveControlLabels,
        IReadOnlyList<string> SelectedSkillIds,
        bool? ConversationStuck)
    {
        public static readonly CandidateLayerResult Empty = new(
            Array.Empty<PointCandidate>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            null);
    }
}

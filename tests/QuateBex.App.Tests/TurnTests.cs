/*
 * Tests drive whole turns through TurnOrchestrator against StandIn, which records each request by
 * path with its JSON body and headers. The checks cover what the user hears, the status sequence,
 * the overlay cue and the request bodies. The flows tested are a typed turn and the context it
 * carries into the next one, failures that are spoken as a reason, the research handoff, and the
 * high-resolution visual fallback. The last test calls WorkerTurnClient directly for the
 * intermediate line and transcribe tokens.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using QuateBex.App.Auth;
using QuateBex.App.Overlay;
using QuateBex.Core.Protocol;
using QuateBex.Core.Turn;

namespace QuateBex.App.Tests;

public class TurnTests
{
    [Fact]
    public async Task TypedTurnAnswersSpeaksPaintsAndCarriesItsContextIntoTheNextTurn()
    {
        // Each test starts its own StandIn, and `await using` disposes it when the test ends, so
        // recorded requests never leak between tests.
        await using StandIn standIn = await StandIn.StartAsync();
        var turn = new TurnUnderTest(standIn, await standIn.SignInAsync());

        // The first turn. Its recorded requests are checked before the second turn runs, so every
        // `Assert.Single` below means exactly one request so far.
        await turn.Orchestrator.RunTurnAsync("Click the Save button", "text", CancellationToken.None);

        Assert.Equal(["Click Save."], turn.Said);
        Assert.Equal(["thinking", "speaking", "idle"], turn.Statuses);
        // One spoken line, made of a single audio chunk.
        byte[]? audio = Assert.Single(Assert.Single(turn.Desktop.SpokenLines));
        Assert.True(audio is { Length: > 0 } && audio[0] == 0xFF);
        var cue = Assert.Single(turn.Desktop.PresentedCues);
        OverlayFrame frame = Assert.Single(OverlayShapeBuilder.BuildFrames(cue.Response, cue.Candidates, cue.Screen));
        // The expected box is the Save control's screen rectangle from FakeDesktop.HarvestAsync.
        // The candidate was sent in half-size screenshot pixels, so BuildFrames has to map it back
        // to screen coordinates.
        Assert.Equal(new OverlayBoxShape(1100, 300, 80, 40, "Save"), Assert.Single(frame.Shapes));

        JsonElement prepass = Assert.Single(standIn.SentTo("/resolve-point-keywords")).Json;
        // The keyword prepass gets every harvested label in harvest order, whether or not it
        // matches the message.
        Assert.Equal(["Save", "Cancel", "Bold"], prepass.GetProperty("candidate_labels").EnumerateArray().Select(label => label.GetString()));
        Assert.Equal("Click the Save button", prepass.GetProperty("user_message").GetString());
        JsonElement firstRequest = Assert.Single(standIn.SentTo("/resolve-turn")).Json;
        Assert.Equal("Save", firstRequest.GetProperty("point_candidates")[0].GetProperty("label").GetString());
        // Bold is reported as already active because its harvested state flag is set. It is not a
        // point candidate.
        Assert.Equal("Bold", firstRequest.GetProperty("already_active_control_labels")[0].GetString());
        Assert.Contains("Click the Save button", firstRequest.GetProperty("screen_observation").GetString());

        // The second turn must see the first turn's goal in memory_hypothesis and both sides of
        // the exchange in recent_context.
        await turn.Orchestrator.RunTurnAsync("What comes next?", "text", CancellationToken.None);

        SentRequest[] turnRequests = standIn.SentTo("/resolve-turn");
        JsonElement next = turnRequests[1].Json;
        Assert.Equal("Click the Save button", next.GetProperty("memory_hypothesis").GetProperty("goal").GetString());
        Assert.Equal(["user: Click the Save button", "assistant: Click Save."], next.GetProperty("recent_context").EnumerateArray()
            .Select(line => $"{line.GetProperty("role").GetString()}: {line.GetProperty("text").GetString()}"));
        // Each request's trace_id body field matches its trace header. The session header stays
        // the same across both turns, while the turn header changes with each one.
        Assert.Equal(firstRequest.GetProperty("trace_id").GetString(), turnRequests[0].Headers["X-QuateBex-Trace-Id"]);
        Assert.Equal(next.GetProperty("trace_id").GetString(), turnRequests[1].Headers["X-QuateBex-Trace-Id"]);
        Assert.Equal(turnRequests[0].Headers["X-QuateBex-Session-Id"], turnRequests[1].Headers["X-QuateBex-Session-Id"]);
        Assert.NotEqual(turnRequests[0].Headers["X-QuateBex-Turn-Id"], turnRequests[1].Headers["X-QuateBex-Turn-Id"]);
        Assert.StartsWith("Bearer ", turnRequests[1].Headers["Authorization"]);
        // Each turn supersedes the one before: speech stopped, cue cleared.
        Assert.Equal((2, 2), (turn.Desktop.StopCount, turn.Desktop.ClearCount));
    }

    [Fact]
    public async Task FailedTurnsSayWhyTheyFailed()
    {
        await using StandIn standIn = await StandIn.StartAsync();
        // This auth manager was never signed in through StandIn, so the turn request cannot be
        // authorised.
        var signedOut = new SupabaseAuthManager(standIn.HttpClient, new DpapiTokenStore());
        var turn = new TurnUnderTest(standIn, signedOut);

        await turn.Orchestrator.RunTurnAsync("Click the Save button", "text", CancellationToken.None);

        // On failure no speaking or idle status follows. The reason is raised through
        // AssistantSaid only, with nothing sent to the player or overlay.
        Assert.Equal(["thinking", "error:unauthorized"], turn.Statuses);
        Assert.StartsWith("Your session expired", Assert.Single(turn.Said));
        Assert.Empty(turn.Desktop.SpokenLines);
        Assert.Empty(turn.Desktop.PresentedCues);

        // Binding port 0 gets a free loopback port from the OS. Stopping the listener leaves
        // nothing on that port, so the connection is refused and the turn fails as a network error
        // rather than an HTTP status.
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var unreachable = new UriBuilder(standIn.BaseUri) { Port = ((IPEndPoint)closedPort.LocalEndpoint).Port }.Uri;
        closedPort.Stop();
        var offline = new TurnUnderTest(standIn, signedOut, unreachable);
        await offline.Orchestrator.RunTurnAsync("Click the Save button", "text", CancellationToken.None);
        Assert.Equal(["thinking", "error:network"], offline.Statuses);
        Assert.StartsWith("I couldn't reach the QuateBex server", Assert.Single(offline.Said));

        // The status-to-line mapping is static, so it is checked without a request. Unlisted codes
        // such as 503 fall back to a line that names the code.
        Assert.Contains("subscription", TurnOrchestrator.UserFacingTurnFailureLine(402));
        Assert.Contains("usage limit", TurnOrchestrator.UserFacingTurnFailureLine(429));
        Assert.Contains("(HTTP 503)", TurnOrchestrator.UserFacingTurnFailureLine(503));
    }

    [Fact]
    public async Task ResearchHandoffSpeaksItsLineThenAsksOnceMoreWithWebGrounding()
    {
        await using StandIn standIn = await StandIn.StartAsync();
        var turn = new TurnUnderTest(standIn, await standIn.SignInAsync());

        await turn.Orchestrator.RunTurnAsync("Search how to export a clip", "text", CancellationToken.None);

        Assert.Equal("Let me look that up on the web.", turn.Said[0]);
        Assert.StartsWith("The web has an answer for \"Search how to export a clip\".", Assert.Single(turn.Said.Skip(1)));
        // `researching` sits between thinking and speaking. The handoff line is spoken too, which
        // is why SpokenLines has two entries.
        Assert.Equal(["thinking", "researching", "speaking", "idle"], turn.Statuses);
        Assert.Equal(2, turn.Desktop.SpokenLines.Count);
        SentRequest[] turnRequests = standIn.SentTo("/resolve-turn");
        Assert.Equal(2, turnRequests.Length);
        // The first request leaves the flag out entirely rather than sending false, and only the
        // retry sets it to true.
        Assert.False(turnRequests[0].Json.TryGetProperty("force_web_grounding", out _));
        Assert.True(turnRequests[1].Json.GetProperty("force_web_grounding").GetBoolean());
    }

    [Fact]
    public async Task DeferredVisualFallbackIsCompletedOnAHighResolutionCaptureBeforeItIsPainted()
    {
        await using StandIn standIn = await StandIn.StartAsync();
        var turn = new TurnUnderTest(standIn, await standIn.SignInAsync());

        await turn.Orchestrator.RunTurnAsync("Where is the export panel?", "text", CancellationToken.None);

        // Exactly one high-resolution capture is made, and only because the reply deferred to the
        // visual fallback.
        Assert.Equal(1, turn.Desktop.HiResCaptureCount);
        JsonElement fallbackRequest = Assert.Single(standIn.SentTo("/resolve-visual-fallback")).Json;
        Assert.Equal("Where is the export panel?", fallbackRequest.GetProperty("target").GetString());
        // The display width is the full-size capture's 1920, not the 960 of the turn screenshot.
        Assert.Equal(1920, fallbackRequest.GetProperty("display").GetProperty("width").GetInt32());
        var cue = Assert.Single(turn.Desktop.PresentedCues);
        Assert.Same(FakeDesktop.HiResScreen, cue.Screen);
        var box = Assert.IsType<OverlayBoxShape>(Assert.Single(Assert.Single(OverlayShapeBuilder.BuildFrames(cue.Response, cue.Candidates, cue.Screen)).Shapes));
        // Values are rounded before comparison because the box is computed in doubles. They are
        // screen coordinates, not capture pixels.
        Assert.Equal([1840, 600, 240, 80], new[] { box.ScreenLeft, box.ScreenTop, box.ScreenWidth, box.ScreenHeight }.Select(value => Math.Round(value)));
        Assert.Equal("Where is the export panel?", box.LabelChipText);
    }

    [Fact]
    public async Task WorkerAnswersTheIntermediateLineAndTranscribeTokensOfASignedInCaller()
    {
        await using StandIn standIn = await StandIn.StartAsync();
        var turnClient = new WorkerTurnClient(standIn.HttpClient, standIn.BaseUri, new SessionIdentity("install-test", "1.0.0"), await standIn.SignInAsync());

        IntermediateSayResponse? line = await turnClient.IntermediateSayAsync(
            new IntermediateSayRequest { UserMessage = "now the preset", Goal = "export the clip" }, CancellationToken.None);
        Assert.Equal("Still on export the clip: \"now the preset\".", line?.Say);
        JsonElement sent = Assert.Single(standIn.SentTo("/resolve-intermediate-say")).Json;
        // The request object never sets input_kind, so the client fills in `typed` itself.
        Assert.Equal("typed", sent.GetProperty("input_kind").GetString());

        string? firstToken = await turnClient.FetchTranscribeTokenAsync(CancellationToken.None);
        Assert.False(string.IsNullOrEmpty(firstToken));
        // Two fetches return different tokens, so the client does not reuse a token it has already
        // fetched.
        Assert.NotEqual(firstToken, await turnClient.FetchTranscribeTokenAsync(CancellationToken.None));
    }
}

/*
 * Unit tests for per-session turn state. GoalMemoryState applies memory operations into a goal,
 * note, done log and checkpoint, which it exposes as a hypothesis dictionary of JsonElement
 * values. SessionIdentity issues correlation headers and rotates the session id after idle time,
 * measured on an injected TimeProvider.
 */
using System.Text.Json;
using QuateBex.Core.Protocol;
using QuateBex.Core.Turn;

namespace QuateBex.Core.Tests;

public class TurnStateTests
{
    [Fact]
    public void GoalMemoryKeepsTicksForTheSameGoalAndDropsThemForANewOne()
    {
        var memory = new GoalMemoryState();
        memory.Apply(new MemoryOp { Op = "set", Goal = "export the clip", DoneWhen = "file rendered" });
        // The duplicate tick is stored once.
        memory.Apply(new MemoryOp { Op = "update", Done = ["opened Deliver", "opened Deliver"], DoneThrough = 1 });
        // A 'set' that re-declares the same goal is an edit: the log and the checkpoint stay.
        memory.Apply(new MemoryOp { Op = " SET ", Goal = "export the clip", Note = "H.264" });

        IReadOnlyDictionary<string, object> hypothesis = memory.ToMemoryHypothesis();
        Assert.Equal("export the clip", Read(hypothesis, "goal").GetString());
        Assert.Equal("H.264", Read(hypothesis, "note").GetString());
        Assert.Equal(["opened Deliver"], Read(hypothesis, "done").EnumerateArray().Select(entry => entry.GetString()));
        Assert.Equal(1, Read(hypothesis, "doneThrough").GetInt32());

        // The log is capped at DoneLogMaxEntries, with the oldest entries dropped and the newest,
        // step 30, last.
        memory.Apply(new MemoryOp { Op = "update", Done = Enumerable.Range(1, 30).Select(step => $"step {step}").ToArray() });
        string?[] doneLog = Read(memory.ToMemoryHypothesis(), "done").EnumerateArray().Select(entry => entry.GetString()).ToArray();
        Assert.Equal(GoalMemoryState.DoneLogMaxEntries, doneLog.Length);
        Assert.Equal("step 30", doneLog[^1]);

        // A different goal starts over, so the done log and checkpoint disappear from the
        // hypothesis.
        memory.Apply(new MemoryOp { Op = "set", Goal = "color grade" });
        hypothesis = memory.ToMemoryHypothesis();
        Assert.Equal("color grade", Read(hypothesis, "goal").GetString());
        Assert.False(hypothesis.ContainsKey("done"));
        Assert.False(hypothesis.ContainsKey("doneThrough"));

        // An unrecognised op changes nothing.
        memory.Apply(new MemoryOp { Op = "unknown", Goal = "ignored" });
        Assert.Equal("color grade", Read(memory.ToMemoryHypothesis(), "goal").GetString());
        memory.Apply(new MemoryOp { Op = "clear" });
        Assert.Empty(memory.ToMemoryHypothesis());
    }

    [Fact]
    public void SessionRotatesAfterThirtyIdleMinutesAndDropsTheTurnHeader()
    {
        var clock = new ManualClock();
        var identity = new SessionIdentity("install-1", "1.2.3", clock);
        // No turn header is sent until BeginTurn has been called.
        Assert.False(identity.CorrelationHeaders().ContainsKey("X-QuateBex-Turn-Id"));

        string turnId = identity.BeginTurn();
        IReadOnlyDictionary<string, string> headers = identity.CorrelationHeaders("trace-1");
        string sessionId = headers["X-QuateBex-Session-Id"];
        Assert.Equal(turnId, headers["X-QuateBex-Turn-Id"]);
        Assert.Equal("trace-1", headers["X-QuateBex-Trace-Id"]);
        Assert.Equal("install-1", headers["X-QuateBex-App-Install-Id"]);
        Assert.Equal("1.2.3", headers["X-QuateBex-App-Version"]);

        // Exactly thirty idle minutes keep the session; a request counts as activity.
        clock.Now += SessionIdentity.IdleRotationInterval;
        // The idle check is inclusive: an idle time exactly equal to the interval does not rotate.
        // Without a trace argument, the trace header is left out.
        headers = identity.CorrelationHeaders();
        Assert.Equal(sessionId, headers["X-QuateBex-Session-Id"]);
        Assert.Equal(turnId, headers["X-QuateBex-Turn-Id"]);
        Assert.False(headers.ContainsKey("X-QuateBex-Trace-Id"));

        // One second past the interval since the last request, the next read rotates the session.
        clock.Now += SessionIdentity.IdleRotationInterval + TimeSpan.FromSeconds(1);
        string rotatedSessionId = identity.CurrentSessionId;
        Assert.NotEqual(sessionId, rotatedSessionId);
        // The new session has no activity yet: reading it again keeps it.
        Assert.Equal(rotatedSessionId, identity.CurrentSessionId);
        // Rotation also clears the current turn, so its header is dropped.
        Assert.False(identity.CorrelationHeaders().ContainsKey("X-QuateBex-Turn-Id"));
    }

    /// <summary>
    /// Hypothesis values are stored as JsonElement, so the cast cannot fail for keys that are
    /// present.
    /// </summary>
    private static JsonElement Read(IReadOnlyDictionary<string, object> hypothesis, string key) => (JsonElement)hypothesis[key];

    /// <summary>
    /// The tests move Now forward by hand, which makes idle intervals exact.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}

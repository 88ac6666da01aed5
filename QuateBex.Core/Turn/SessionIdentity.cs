/*
 * Holds one session's IDs and turns them into request headers. A session ID, the current turn ID
 * and the last-activity time share one lock. Every public call first checks whether the session
 * has been idle too long and, if so, starts a new session ID. BeginTurn and CorrelationHeaders
 * also record the current time as activity; CurrentSessionId does not.
 */
using System;
using System.Collections.Generic;

namespace QuateBex.Core.Turn;

/// <summary>
/// The process's session identity: one session_id for the process and a new turn_id for each
/// user action. The session_id rotates after 30 idle minutes.
/// </summary>
public sealed class SessionIdentity
{
    public static readonly TimeSpan IdleRotationInterval = TimeSpan.FromMinutes(30);

    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();

    private string _sessionId;
    private string? _currentTurnId;
    private DateTimeOffset _lastActivityAt;

    public SessionIdentity(string appInstallId, string appVersion, TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sessionId = Guid.NewGuid().ToString("D").ToLowerInvariant();
        // MinValue means no activity yet, so the first call never rotates a fresh session.
        _lastActivityAt = DateTimeOffset.MinValue;
        AppInstallId = appInstallId;
        AppVersion = appVersion;
    }

    public string AppInstallId { get; }
    public string AppVersion { get; }

    /// <summary>A new user action gets a new turn_id.</summary>
    public string BeginTurn()
    {
        lock (_lock)
        {
            RotateSessionIfIdleLocked();
            _currentTurnId = Guid.NewGuid().ToString("D").ToLowerInvariant();
            _lastActivityAt = _timeProvider.GetUtcNow();
            return _currentTurnId;
        }
    }

    public IReadOnlyDictionary<string, string> CorrelationHeaders(string? traceId = null)
    {
        lock (_lock)
        {
            RotateSessionIfIdleLocked();
            // Building headers counts as activity, so each request keeps the session alive.
            _lastActivityAt = _timeProvider.GetUtcNow();
            var headers = new Dictionary<string, string>
            {
                ["X-QuateBex-Session-Id"] = _sessionId,
                ["X-QuateBex-App-Install-Id"] = AppInstallId,
                ["X-QuateBex-App-Version"] = AppVersion,
            };
            // The turn header is left out before the first BeginTurn and after a rotation.
            if (_currentTurnId != null)
            {
                headers["X-QuateBex-Turn-Id"] = _currentTurnId;
            }

            if (!string.IsNullOrEmpty(traceId))
            {
                headers["X-QuateBex-Trace-Id"] = traceId;
            }

            return headers;
        }
    }

    public string CurrentSessionId
    {
        // Reading the ID can rotate it but never refreshes the activity time.
        get { lock (_lock) { RotateSessionIfIdleLocked(); return _sessionId; } }
    }

    private void RotateSessionIfIdleLocked()
    {
        var now = _timeProvider.GetUtcNow();
        // The comparison is strict. With last activity at 10:00, a call at 10:30 keeps the
        // session, while a call at 10:31 rotates it.
        if (_lastActivityAt != DateTimeOffset.MinValue &&
            now - _lastActivityAt > IdleRotationInterval)
        {
            _sessionId = Guid.NewGuid().ToString("D").ToLowerInvariant();
            // Clearing the turn keeps an old turn ID from being sent with the new session.
            _currentTurnId = null;
            // The new session has no activity yet, so reading it again keeps it.
            _lastActivityAt = DateTimeOffset.MinValue;
        }
    }
}

// Stand-in server (not the real services): builds one web app that serves the auth, worker and
// speech-to-text stand-ins with the state they share. Settings: --urls, and TokenLifetimeSeconds
// (the lifetime of the access tokens it issues, 3600 unless given).
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace QuateBex.Stubs;

public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        WebApplication app = builder.Build();
        var state = new StandInState(app.Configuration.GetValue("TokenLifetimeSeconds", 3600));
        app.UseWebSockets();
        AuthStandIn.Map(app, state);
        WorkerStandIn.Map(app, state);
        SpeechToTextStandIn.Map(app, state);
        return app;
    }
}

// What the stand-ins issued: pending sign-in codes with their PKCE challenges, access tokens with
// their expiry, refresh tokens with their user, and transcribe tokens with their expiry.
internal sealed class StandInState(int tokenLifetimeSeconds)
{
    public int TokenLifetimeSeconds { get; } = tokenLifetimeSeconds;
    public ConcurrentDictionary<string, string> PendingCodeChallenges { get; } = new();
    public ConcurrentDictionary<string, DateTimeOffset> AccessTokenExpiries { get; } = new();
    public ConcurrentDictionary<string, string> RefreshTokenEmails { get; } = new();
    public ConcurrentDictionary<string, DateTimeOffset> TranscribeTokenExpiries { get; } = new();

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public bool IsValidAccessToken(string? accessToken) =>
        accessToken is not null &&
        AccessTokenExpiries.TryGetValue(accessToken, out DateTimeOffset expiresAt) &&
        DateTimeOffset.UtcNow < expiresAt;
}

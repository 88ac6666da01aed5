using QuateBex.App.Auth;
using QuateBex.Core.Protocol;
using QuateBex.Core.Turn;

namespace QuateBex.App.Tests;

public class SignInTests
{
    [Fact]
    public async Task BrowserSignInCompletesFromTheCallbackAndRefreshesWithinTheSkew()
    {
        // This stand-in's tokens live 60 seconds, inside the 90-second refresh skew: every use refreshes.
        await using StandIn standIn = await StandIn.StartAsync(tokenLifetimeSeconds: 60);
        var authManager = new SupabaseAuthManager(standIn.HttpClient, new DpapiTokenStore());
        int authStateChanges = 0;
        authManager.AuthStateChanged += () => authStateChanges++;

        string callbackUrl = await StandIn.CallbackUrlAsync(authManager);
        Assert.StartsWith("quatebex://auth/callback?code=", callbackUrl);
        Assert.True(await authManager.CompleteSignInFromCallbackAsync(callbackUrl, CancellationToken.None));
        Assert.Matches(@"^user\.[a-z0-9_-]{8}@example\.test$", authManager.SignedInEmail);
        Assert.Equal(1, authStateChanges);
        // The verifier is spent: the same link can't sign in again.
        Assert.False(await authManager.CompleteSignInFromCallbackAsync(callbackUrl, CancellationToken.None));

        string? firstToken = await authManager.GetValidAccessTokenAsync(CancellationToken.None);
        string? secondToken = await authManager.GetValidAccessTokenAsync(CancellationToken.None);
        Assert.NotNull(firstToken);
        Assert.NotEqual(firstToken, secondToken);
        Assert.Equal(2, standIn.SentTo("/auth/v1/token").Count(request => request.Uri.Query == "?grant_type=refresh_token"));
        var turnClient = new WorkerTurnClient(standIn.HttpClient, standIn.BaseUri, new SessionIdentity("install-test", "1.0.0"), authManager);
        Assert.NotNull(await turnClient.IntermediateSayAsync(new IntermediateSayRequest { UserMessage = "hello" }, CancellationToken.None));

        // A refresh that can't reach the auth server keeps the session for a later try.
        await (await StandIn.StartAsync()).DisposeAsync();
        Assert.Null(await authManager.GetValidAccessTokenAsync(CancellationToken.None));
        Assert.True(authManager.IsSignedIn);

        // A refresh the auth server refuses ends the session.
        await using StandIn otherServer = await StandIn.StartAsync();
        Assert.Null(await authManager.GetValidAccessTokenAsync(CancellationToken.None));
        Assert.False(authManager.IsSignedIn);
    }

    [Fact]
    public async Task CallbackWithoutCodePendingSignInOrKnownCodeIsRefused()
    {
        await using StandIn standIn = await StandIn.StartAsync();
        var authManager = new SupabaseAuthManager(standIn.HttpClient, new DpapiTokenStore());
        Assert.False(await authManager.CompleteSignInFromCallbackAsync("quatebex://auth/callback?code=abc", CancellationToken.None));
        Assert.Empty(standIn.SentTo("/auth/v1/token"));

        string callbackUrl = await StandIn.CallbackUrlAsync(authManager);
        Assert.False(await authManager.CompleteSignInFromCallbackAsync("quatebex://auth/callback?error=access_denied", CancellationToken.None));
        Assert.False(await authManager.CompleteSignInFromCallbackAsync("quatebex://auth/callback?code=unknown", CancellationToken.None));
        Assert.False(authManager.IsSignedIn);

        // A refused exchange leaves the sign-in pending, so the real link still completes it; SignOut ends it.
        Assert.True(await authManager.CompleteSignInFromCallbackAsync(callbackUrl, CancellationToken.None));
        authManager.SignOut();
        Assert.False(authManager.IsSignedIn);
        Assert.Null(await authManager.GetValidAccessTokenAsync(CancellationToken.None));
    }
}

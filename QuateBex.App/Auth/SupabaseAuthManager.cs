/*
 * Signs the user in with Google through Supabase's hosted OAuth page using PKCE, then keeps the
 * resulting session valid. StartSignIn makes a random verifier, holds it only in memory and opens
 * the browser with its hash. The callback link must therefore reach this same process, where
 * CompleteSignInFromCallbackAsync sends the code and verifier to the token endpoint. Both that
 * exchange and refresh go through RequestSessionAsync, which turns the JSON reply into a
 * StoredAuthSession. The session is kept in a field and saved to the token store.
 * GetValidAccessTokenAsync returns the cached token or refreshes it, and a semaphore makes sure
 * only one exchange or refresh runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuateBex.Core.Abstractions;
using QuateBex.App.Diagnostics;

namespace QuateBex.App.Auth;

/// <summary>
/// Supabase authentication manager:
///
/// - Opens the user's web browser at Supabase's hosted Google OAuth flow with PKCE
/// - Handles the quatebex:// callback (forwarded from a second instance via the named pipe)
/// - Exchanges the authorization code for a session using the stored PKCE verifier
/// - Persists session tokens via DpapiTokenStore
/// - Refreshes the access token transparently with a 90-second skew window
/// </summary>
public sealed class SupabaseAuthManager : IAuthManager
{
    private static string SupabaseUrl => Environment.GetEnvironmentVariable("QUATEBEX_SUPABASE_URL") ?? "https://database.example";
    private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    // URL-encoded (%3A%2F%2F) because PKCE init fails when redirect_to arrives un-encoded.
    private const string EncodedRedirectUrl = "quatebex%3A%2F%2Fauth%2Fcallback";

    /// <summary>
    /// A token counts as expired 90 seconds early: one that expires at 10:00:00 is refreshed from
    /// 09:58:30 on.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(90);

    private readonly HttpClient _httpClient;
    private readonly DpapiTokenStore _tokenStore;
    /// <summary>
    /// Lets only one code exchange or refresh run at a time, so concurrent callers that find an
    /// expiring token send a single refresh between them.
    /// </summary>
    private readonly SemaphoreSlim _sessionMutationLock = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Null means signed out. It is loaded from the store at construction and replaced after every
    /// successful exchange or refresh.
    /// </summary>
    private StoredAuthSession? _currentSession;
    /// <summary>
    /// Set by StartSignIn and cleared only after a successful exchange. Starting sign-in again
    /// overwrites it, so only the newest browser flow's callback can succeed.
    /// </summary>
    private string? _pendingPkceVerifier;
    /// <summary>
    /// Bumped by SignOut, so an exchange or refresh that was under way then stores no session.
    /// </summary>
    private int _signOutCount;

    public SupabaseAuthManager(HttpClient httpClient, DpapiTokenStore tokenStore)
    {
        _httpClient = httpClient;
        _tokenStore = tokenStore;
        // A session saved by an earlier run is restored with no network call. Its token may
        // already be stale, in which case the first GetValidAccessTokenAsync call refreshes it.
        _currentSession = tokenStore.Load();
    }

    public event Action? AuthStateChanged;

    public string? SignedInEmail => _currentSession?.Email;

    public bool IsSignedIn => _currentSession is not null;

    /// <summary>
    /// Opens the user's web browser at Supabase's hosted Google OAuth page.
    /// The browser hands the result back via the quatebex:// callback.
    /// </summary>
    public void StartSignIn()
    {
        try
        {
            // PKCE: generate code_verifier and code_challenge.
            var verifierBytes = RandomNumberGenerator.GetBytes(32);
            // 32 random bytes give 44 base64 characters with one '=' pad; trimming the pad leaves
            // a 43-character verifier.
            _pendingPkceVerifier = Base64UrlEncode(verifierBytes);
            var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(_pendingPkceVerifier));
            var challenge = Base64UrlEncode(challengeBytes);

            var signInUrl = $"{SupabaseUrl}/auth/v1/authorize?provider=google" +
                $"&redirect_to={EncodedRedirectUrl}" +
                $"&code_challenge={challenge}" +
                "&code_challenge_method=S256";

            // UseShellExecute lets the OS open the link in the default browser; without it .NET
            // would try to run the link as a program file.
            Process.Start(new ProcessStartInfo(signInUrl) { UseShellExecute = true });
            Logger.Log("SupabaseAuthManager: opened browser for Google sign-in");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the caller gets no signal, and a verifier set before
            // the failure stays pending.
            Logger.LogException("SupabaseAuthManager.StartSignIn", ex);
        }
    }

    /// <summary>
    /// Exchanges an authorization code (from the quatebex:// callback) for a session.
    /// </summary>
    public async Task<bool> CompleteSignInFromCallbackAsync(string callbackUrl, CancellationToken cancellationToken)
    {
        var authorizationCode = ExtractQueryParameter(callbackUrl, "code");
        if (string.IsNullOrEmpty(authorizationCode))
        {
            Logger.Log($"SupabaseAuthManager: callback URL had no code parameter: {callbackUrl}");
            return false;
        }

        // A callback with no pending verifier is rejected, for example a link opened after the app
        // restarted, because the verifier lives only in memory.
        var pkceVerifier = _pendingPkceVerifier;
        if (pkceVerifier is null)
        {
            Logger.Log("SupabaseAuthManager: received auth callback but no sign-in is pending (no verifier)");
            return false;
        }

        // The lock is taken only after the cheap checks. Cancellation while waiting throws to the
        // caller without the lock ever being held.
        await _sessionMutationLock.WaitAsync(cancellationToken);
        try
        {
            var requestBodyObject = new Dictionary<string, string>
            {
                ["auth_code"] = authorizationCode,
                ["code_verifier"] = pkceVerifier,
            };
            var requestBodyJson = JsonSerializer.Serialize(requestBodyObject);

            var signOutCount = Volatile.Read(ref _signOutCount);
            var session = await RequestSessionAsync("pkce", requestBodyJson, cancellationToken);
            if (session is null || signOutCount != Volatile.Read(ref _signOutCount))
            {
                // On failure the verifier stays pending and the stored session is left unchanged.
                return false;
            }

            _pendingPkceVerifier = null;
            _currentSession = session;
            _tokenStore.Save(session);
            Logger.Log($"SupabaseAuthManager: signed in as {session.Email ?? "(no email claim)"}");
        }
        finally
        {
            _sessionMutationLock.Release();
        }

        // The event is raised after the lock is released. The semaphore does not allow re-entry,
        // so a handler that calls GetValidAccessTokenAsync and needs a refresh would otherwise
        // wait forever.
        AuthStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns a non-expired access token, refreshing it if necessary. Returns null only if
    /// there is no stored session at all, or if the refresh failed.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken)
    {
        // This fast path takes no lock. It reads the field once so that the expiry check and the
        // returned token come from the same session.
        var session = _currentSession;
        if (session is null)
        {
            return null;
        }

        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(session.ExpiresAtUnixSeconds);
        // With ExpiresAtUnixSeconds at 1,003,600, the cached token is returned while the clock is
        // before 1,003,510; after that the refresh path runs.
        if (DateTimeOffset.UtcNow < expiresAt - RefreshSkew)
        {
            return session.AccessToken;
        }

        return await RefreshSessionAsync(cancellationToken);
    }

    public void SignOut()
    {
        Interlocked.Increment(ref _signOutCount);
        _currentSession = null;
        _tokenStore.Clear();
        Logger.Log("SupabaseAuthManager: signed out");
        AuthStateChanged?.Invoke();
    }

    // --- Private helpers ---

    private async Task<string?> RefreshSessionAsync(CancellationToken cancellationToken)
    {
        await _sessionMutationLock.WaitAsync(cancellationToken);
        try
        {
            // The session may have been cleared while this call waited for the lock.
            var currentSession = _currentSession;
            if (currentSession is null)
            {
                return null;
            }

            // Re-check expiry under the lock — another caller may have refreshed while we waited.
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(currentSession.ExpiresAtUnixSeconds);
            if (DateTimeOffset.UtcNow < expiresAt - RefreshSkew)
            {
                return currentSession.AccessToken;
            }

            var requestBodyObject = new Dictionary<string, string>
            {
                ["refresh_token"] = currentSession.RefreshToken,
            };
            var requestBodyJson = JsonSerializer.Serialize(requestBodyObject);

            var signOutCount = Volatile.Read(ref _signOutCount);
            var refreshedSession = await RequestSessionAsync("refresh_token", requestBodyJson, cancellationToken);
            if (signOutCount != Volatile.Read(ref _signOutCount))
            {
                return null;
            }

            if (refreshedSession is null)
            {
                // RequestSessionAsync returns null for a rejected token and also for parse errors,
                // so either ends the session both in memory and on disk. A network error throws to
                // the catch below instead, which keeps the session.
                Logger.Log("SupabaseAuthManager: token refresh failed; clearing session");
                _currentSession = null;
                _tokenStore.Clear();
                // Listeners stop showing the user as signed in. A handler that asks for a token
                // finds no session and returns before this lock.
                AuthStateChanged?.Invoke();
                return null;
            }

            _currentSession = refreshedSession;
            _tokenStore.Save(refreshedSession);
            Logger.Log("SupabaseAuthManager: access token refreshed");
            return refreshedSession.AccessToken;
        }
        catch (OperationCanceledException)
        {
            // When cancelled, the current token is returned even if it is near expiry, instead of
            // throwing to the caller.
            return _currentSession?.AccessToken;
        }
        catch (Exception ex)
        {
            Logger.LogException("SupabaseAuthManager.RefreshSessionAsync", ex);
            // Other errors return null but keep the stored session, so a later call can try the
            // refresh again.
            return null;
        }
        finally
        {
            _sessionMutationLock.Release();
        }
    }

    private async Task<StoredAuthSession?> RequestSessionAsync(string grantType, string requestBodyJson, CancellationToken cancellationToken)
    {
        try
        {
            // Code exchange and refresh share this endpoint; grant_type chooses between them,
            // being "pkce" or "refresh_token".
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{SupabaseUrl}/auth/v1/token?grant_type={grantType}");
            request.Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that a failure reply can be logged, cut
            // to 300 characters.
            var bodyText = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Log($"SupabaseAuthManager: token request ({grantType}) failed with {(int)response.StatusCode}: {Truncate(bodyText, 300)}");
                return null;
            }

            using var document = JsonDocument.Parse(bodyText);
            var root = document.RootElement;

            var accessToken = root.TryGetProperty("access_token", out var accessTokenElement) ? accessTokenElement.GetString() : null;
            var refreshToken = root.TryGetProperty("refresh_token", out var refreshTokenElement) ? refreshTokenElement.GetString() : null;
            // If expires_in is missing or not an integer, the token is treated as lasting 3600
            // seconds.
            var expiresInSeconds = root.TryGetProperty("expires_in", out var expiresInElement) && expiresInElement.TryGetInt64(out var parsedExpiresIn) ? parsedExpiresIn : 3600L;

            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                Logger.Log($"SupabaseAuthManager: token response ({grantType}) missing access_token/refresh_token");
                return null;
            }

            var email = DecodeEmailClaimFromJwt(accessToken);

            return new StoredAuthSession(
                AccessToken: accessToken,
                RefreshToken: refreshToken,
                ExpiresAtUnixSeconds: DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds).ToUnixTimeSeconds(),
                Email: email);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than logged as a failure; RefreshSessionAsync
            // catches it, while CompleteSignInFromCallbackAsync lets it reach its caller.
            throw;
        }
        catch (HttpRequestException) when (grantType == "refresh_token")
        {
            // An unreachable server is not a rejected token: RefreshSessionAsync keeps the
            // session for a later try.
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogException($"SupabaseAuthManager.RequestSessionAsync({grantType})", ex);
            return null;
        }
    }

    /// <summary>
    /// Decodes the JWT's claims payload section (NOT a cryptographic signature check)
    /// to extract the user's email.
    /// </summary>
    private static string? DecodeEmailClaimFromJwt(string jwtAccessToken)
    {
        try
        {
            var parts = jwtAccessToken.Split('.');
            // With fewer than two dot-separated parts there is no payload section to read.
            if (parts.Length < 2)
            {
                return null;
            }

            // Maps base64url characters back to standard base64 so that Convert can decode them.
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Pad to a multiple of 4 for correct base64 decoding.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');

            // Padding example: a 22-character payload gets (4 - 2) % 4 = 2 '=' signs and becomes
            // 24 characters, while a 24-character payload gets (4 - 0) % 4 = 0.
            var bytes = Convert.FromBase64String(base64);
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.TryGetProperty("email", out var emailElement) ? emailElement.GetString() : null;
        }
        catch (Exception ex)
        {
            Logger.LogException("SupabaseAuthManager.DecodeEmailClaimFromJwt", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns the value of the first parameter with this exact, case-sensitive name. Only the
    /// value is percent-decoded, so a '+' stays a '+', and a '#' fragment stays attached to the
    /// last value.
    /// </summary>
    private static string? ExtractQueryParameter(string url, string parameterName)
    {
        try
        {
            var queryStart = url.IndexOf('?');
            if (queryStart < 0)
            {
                return null;
            }
            foreach (var pair in url[(queryStart + 1)..].Split('&'))
            {
                var parts = pair.Split('=', count: 2);
                if (parts.Length == 2 && parts[0] == parameterName)
                {
                    return Uri.UnescapeDataString(parts[1]);
                }
            }
            return null;
        }
        catch
        {
            // Any exception is treated the same as a missing parameter.
            return null;
        }
    }

    /// <summary>
    /// Produces unpadded base64url: '=' is trimmed and '+' and '/' become '-' and '_'. Example:
    /// bytes FB FF encode as "+/8=", which becomes "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Cuts by UTF-16 code units, so the result is never longer than maxLength.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}

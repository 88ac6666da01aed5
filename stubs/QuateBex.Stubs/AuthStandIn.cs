// Stand-in for the Supabase auth server (a sign-in service, not rebuilt): the PKCE authorize redirect
// and the token endpoint's pkce and refresh_token grants, with tokens it issues itself. The access
// token has the three dot-separated base64url parts of a JWT, unsigned, its payload carrying the email.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuateBex.Stubs;

internal static class AuthStandIn
{
    public static void Map(WebApplication app, StandInState state)
    {
        app.MapGet("/auth/v1/authorize", (HttpRequest request) =>
        {
            string? redirectTo = request.Query["redirect_to"];
            string? codeChallenge = request.Query["code_challenge"];
            if (request.Query["provider"] != "google" || request.Query["code_challenge_method"] != "S256" ||
                string.IsNullOrEmpty(redirectTo) || string.IsNullOrEmpty(codeChallenge))
            {
                return Error(400, "invalid_request", "provider=google, redirect_to, code_challenge and code_challenge_method=S256 are required");
            }

            string code = StandInState.NewToken();
            state.PendingCodeChallenges[code] = codeChallenge;
            return Results.Redirect($"{redirectTo}?code={Uri.EscapeDataString(code)}");
        });

        app.MapPost("/auth/v1/token", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["apikey"]))
            {
                return Error(401, "no_api_key", "No API key found in request");
            }

            using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
            string? grantType = request.Query["grant_type"];
            if (grantType == "pkce")
            {
                string code = ReadString(body, "auth_code");
                string verifier = ReadString(body, "code_verifier");
                if (!state.PendingCodeChallenges.TryRemove(code, out string? challenge))
                {
                    return Error(400, "invalid_grant", "unknown or used authorization code");
                }

                if (StandInState.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != challenge)
                {
                    return Error(400, "invalid_grant", "code verifier does not match the code challenge");
                }

                // The user is named after the sign-in's challenge: each browser flow signs in its own user.
                return IssueSession(state, $"user.{challenge[..8].ToLowerInvariant()}@example.test");
            }

            if (grantType == "refresh_token")
            {
                if (!state.RefreshTokenEmails.TryRemove(ReadString(body, "refresh_token"), out string? email))
                {
                    return Error(400, "invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
                }

                return IssueSession(state, email);
            }

            return Error(400, "unsupported_grant_type", $"grant_type {grantType} is not supported");
        });
    }

    private static IResult IssueSession(StandInState state, string email)
    {
        DateTimeOffset expiresAt = DateTimeOffset.UtcNow.AddSeconds(state.TokenLifetimeSeconds);
        string header = StandInState.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }));
        string payload = StandInState.Base64Url(JsonSerializer.SerializeToUtf8Bytes(
            new { sub = StandInState.NewToken(), email, exp = expiresAt.ToUnixTimeSeconds() }));
        string accessToken = $"{header}.{payload}.{StandInState.NewToken()}";
        string refreshToken = StandInState.NewToken();
        state.AccessTokenExpiries[accessToken] = expiresAt;
        state.RefreshTokenEmails[refreshToken] = email;
        return Results.Json(new
        {
            access_token = accessToken,
            token_type = "bearer",
            expires_in = state.TokenLifetimeSeconds,
            refresh_token = refreshToken,
        });
    }

    private static string ReadString(JsonDocument body, string name) =>
        body.RootElement.TryGetProperty(name, out JsonElement element) ? element.GetString() ?? "" : "";

    private static IResult Error(int statusCode, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: statusCode);
}

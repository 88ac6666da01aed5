namespace QuateBex.App.Auth;

/// <summary>One signed-in Supabase session, as SupabaseAuthManager keeps it and DpapiTokenStore saves it.</summary>
public sealed record StoredAuthSession(
    string AccessToken,
    string RefreshToken,
    long ExpiresAtUnixSeconds,
    string? Email);

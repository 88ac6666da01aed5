namespace QuateBex.Core.Abstractions;

public interface IAuthManager
{
    // A valid access token for the worker's Authorization header, or null when signed out.
    Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken);
}

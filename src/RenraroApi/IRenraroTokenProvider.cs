namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Supplies the bearer token used to call the Renraro API.
/// </summary>
public interface IRenraroTokenProvider
{
    /// <summary>Gets the bearer token value.</summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The bearer token value.</returns>
    ValueTask<string> GetTokenAsync(CancellationToken cancellationToken);

    /// <summary>Whether a new token can be obtained after the current one is rejected.</summary>
    bool CanRefresh { get; }

    /// <summary>Forgets a token that was rejected.</summary>
    /// <param name="token">The token that was rejected.</param>
    void Invalidate(string token);
}

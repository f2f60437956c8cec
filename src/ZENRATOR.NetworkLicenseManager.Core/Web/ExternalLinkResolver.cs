namespace ZENRATOR.NetworkLicenseManager.Core.Web;

/// <summary>Resolves a named external link (e.g. <c>INSTALLATION_GUIDE_V27</c>) to its URL.</summary>
public interface IExternalLinkResolver
{
    /// <summary>The URL of <paramref name="key"/>, or null when the key is unknown.</summary>
    Task<string?> ResolveAsync(string key, CancellationToken ct);
}

/// <summary>The catalogue of the NLM's named links.</summary>
internal sealed class ExternalLinkResolver : IExternalLinkResolver
{
    private static readonly Dictionary<string, string> Links = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INSTALLATION_GUIDE_V27"] = "https://docs.zenrator.example/network-license-manager/v27/installation-guide",
    };

    /// <summary>
    /// A null key is looked up as an empty string so TryGetValue does not throw. Matching ignores
    /// case, and the token is not consulted.
    /// </summary>
    public Task<string?> ResolveAsync(string key, CancellationToken ct) =>
        Task.FromResult(Links.TryGetValue(key ?? string.Empty, out var url) ? url : null);
}

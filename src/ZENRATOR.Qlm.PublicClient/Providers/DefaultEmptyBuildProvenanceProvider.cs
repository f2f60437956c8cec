using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="IBuildProvenanceProvider"/>. Returns an empty string
/// for both provenance properties.
/// </summary>
internal sealed class DefaultEmptyBuildProvenanceProvider : IBuildProvenanceProvider
{
    /// <summary>
    /// Empty rather than null, so callers need no null check before using either value.
    /// </summary>
    public string CommitSha => string.Empty;
    public string DllSha256 => string.Empty;
}

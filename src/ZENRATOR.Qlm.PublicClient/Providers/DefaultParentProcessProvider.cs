using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="IParentProcessProvider"/>. All three properties default to
/// <c>string.Empty</c>.
/// </summary>
internal sealed class DefaultParentProcessProvider : IParentProcessProvider
{
    /// <summary>
    /// Nothing is looked up here; each property returns an empty string, not null.
    /// </summary>
    public string ApplicationVersion => string.Empty;
    public string ProcessName => string.Empty;
    public string ProcessVersion => string.Empty;
}

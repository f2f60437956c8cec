using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="ICadPlatformProvider"/>. Returns an empty string.
/// </summary>
internal sealed class DefaultEmptyCadPlatformProvider : ICadPlatformProvider
{
    /// <summary>
    /// Never null; with no platform configured, callers read an empty string.
    /// </summary>
    public string GetCadPlatform() => string.Empty;
}

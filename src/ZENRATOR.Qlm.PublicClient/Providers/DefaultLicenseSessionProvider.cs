using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="ILicenseSessionProvider"/>. Bridges to
/// <see cref="ProcessLicenseSessionProvider"/> shipped under
/// <c>ZENRATOR.Qlm.Contracts.Providers</c>.
/// </summary>
internal sealed class DefaultLicenseSessionProvider : ILicenseSessionProvider
{
    /// <summary>
    /// Creates a new ProcessLicenseSessionProvider on every read and returns that instance's
    /// SessionId each time.
    /// </summary>
    public string SessionId => new ProcessLicenseSessionProvider().SessionId;
    public string SessionVersion => string.Empty;
    public string LaunchWarnings => string.Empty;
}

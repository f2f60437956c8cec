using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Default QLM version provider returning the bundled SDK version.
/// </summary>
internal sealed class DefaultQlmVersionProvider : IQlmVersionProvider
{
    /// <summary>
    /// Constant, so the reported QLM version changes only when this value is edited.
    /// </summary>
    private const string QlmSdkVersion = "19.0.25051.1";

    /// <inheritdoc />
    public string GetQlmVersion() => QlmSdkVersion;

    /// <inheritdoc />
    public string GetLicensingVersion() => string.Empty;
}

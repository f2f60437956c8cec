using System.Reflection;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// NLM's <see cref="ILogSubmissionContext"/>: identifies the product, its version and the
/// host process on every submitted record.
/// </summary>
internal sealed class NwLogSubmissionContext : ILogSubmissionContext
{
    // Cached once at type init rather than per record.
    private static readonly string _softwareVersion = ResolveSoftwareVersion();

    private readonly IParentProcessProvider _parentProcess;

    public NwLogSubmissionContext(IParentProcessProvider parentProcess)
    {
        ArgumentNullException.ThrowIfNull(parentProcess);
        _parentProcess = parentProcess;
    }

    public string ProductCode => "ZENRATORNetworkLicenseManager";

    public string SoftwareVersion => _softwareVersion;

    /// <summary>
    /// Host name and version are read from the provider on each access, unlike SoftwareVersion,
    /// which is cached.
    /// </summary>
    public string HostApplication => _parentProcess.ProcessName;

    public string HostVersion => _parentProcess.ProcessVersion;

    /// <summary>
    /// No CAD platform is reported for this product.
    /// </summary>
    public string CadPlatform => string.Empty;

    public string? ActivationKey => null;

    /// <summary>Always reported as unlicensed.</summary>
    public bool IsLicensed => false;

    private static string ResolveSoftwareVersion()
    {
        var informational = typeof(NwLogSubmissionContext).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
        {
            return "unknown";
        }

        var plusIdx = informational.IndexOf('+');
        // Build metadata after '+' is dropped. Example: "1.4.2+abc" becomes "1.4.2".
        return plusIdx >= 0 ? informational[..plusIdx] : informational;
    }
}

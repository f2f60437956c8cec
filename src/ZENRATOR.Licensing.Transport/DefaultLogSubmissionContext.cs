namespace ZENRATOR.Licensing.Transport;

/// <summary>
/// Default implementation of <see cref="ILogSubmissionContext"/>.
/// All properties return "unknown" (or null / false).
/// </summary>
public sealed class DefaultLogSubmissionContext : ILogSubmissionContext
{
    public string ProductCode => "unknown";
    public string SoftwareVersion => "unknown";
    public string HostApplication => "unknown";
    public string HostVersion => "unknown";
    public string CadPlatform => "unknown";
    /// <summary>
    /// Unlike the string properties, this is null rather than "unknown", so consumers must handle a
    /// missing key, not a placeholder.
    /// </summary>
    public string? ActivationKey => null;
    public bool IsLicensed => false;
}

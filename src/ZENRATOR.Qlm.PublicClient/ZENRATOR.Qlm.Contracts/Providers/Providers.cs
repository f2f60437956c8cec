namespace ZENRATOR.Qlm.Contracts.Providers;

/// <summary>Supplies this machine's computer id (stamped on every request).</summary>
public interface IComputerIdProvider
{
    /// <summary>
    /// An empty result or an exception is reported as ComputerIdMissing, with the reason.
    /// </summary>
    string GetComputerId();
}

/// <summary>Supplies this machine's name.</summary>
public interface IComputerNameProvider
{
    string GetComputerName();
}

/// <summary>Supplies the QLM SDK version and the host's licensing version.</summary>
public interface IQlmVersionProvider
{
    string GetQlmVersion();

    string GetLicensingVersion();
}

/// <summary>Supplies the OS / framework description.</summary>
public interface IPlatformInfoProvider
{
    string GetPlatformInfo();
}

/// <summary>Supplies the licence session identity of this process.</summary>
public interface ILicenseSessionProvider
{
    string SessionId { get; }

    string SessionVersion { get; }

    string LaunchWarnings { get; }
}

/// <summary>Describes the process hosting the library.</summary>
public interface IParentProcessProvider
{
    string ApplicationVersion { get; }

    string ProcessName { get; }

    string ProcessVersion { get; }
}

/// <summary>Supplies the CAD platform the host runs in.</summary>
public interface ICadPlatformProvider
{
    string GetCadPlatform();
}

/// <summary>Supplies the build provenance of the host.</summary>
public interface IBuildProvenanceProvider
{
    string CommitSha { get; }

    string DllSha256 { get; }
}

/// <summary>
/// <see cref="ILicenseSessionProvider"/> whose <see cref="SessionId"/> is one GUID per process,
/// the same for every instance.
/// </summary>
public sealed class ProcessLicenseSessionProvider : ILicenseSessionProvider
{
    /// <summary>
    /// Static, so every instance in the process shares one id. The "D" format is 36 characters: 32
    /// hex digits in 8-4-4-4-12 groups with hyphens.
    /// </summary>
    private static readonly string ProcessSessionId = Guid.NewGuid().ToString("D");

    public string SessionId => ProcessSessionId;

    /// <summary>
    /// Always empty, so UnlicensedHeaderSet always records SessionVersion and LaunchWarnings as
    /// gaps with this provider.
    /// </summary>
    public string SessionVersion => string.Empty;

    public string LaunchWarnings => string.Empty;
}

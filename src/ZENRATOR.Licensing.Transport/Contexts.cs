namespace ZENRATOR.Licensing.Transport;

/// <summary>Identifies the product, host and licence state stamped on every event record.</summary>
public interface ILogSubmissionContext
{
    string ProductCode { get; }

    string SoftwareVersion { get; }

    string HostApplication { get; }

    string HostVersion { get; }

    string CadPlatform { get; }

    string? ActivationKey { get; }

    bool IsLicensed { get; }
}

/// <summary>Optional addition to <see cref="ILogSubmissionContext"/>: the computer-id tier of the loaded licence.</summary>
public interface IComputerIdTierContext
{
    string? ComputerIdTier { get; }
}

/// <summary>Holds the per-install seed (lowercase hex) that identifies this install to the ingestion service.</summary>
public interface IInstallSeedStore
{
    string? GetSeedHex();

    void SetSeedHex(string? seedHex);
}

namespace ZENRATOR.NetworkLicenseManager.Core.Telemetry;

/// <summary>
/// The NLM's machine-wide data files, under <c>CommonApplicationData/ZENRATOR/NetworkLicenseManager</c>
/// beside the log folder.
/// </summary>
public static class NwProgramDataPaths
{
    /// <summary>The data folder; tests point it at a temporary folder.</summary>
    internal static string Root { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENRATOR", "NetworkLicenseManager");

    /// <summary>The activation history (JSON).</summary>
    public static string ActivatedFilesPath => Path.Combine(Root, "activated-files.json");

    /// <summary>Stamped once this install has registered with the log-ingestion service.</summary>
    public static string FirstContactMarkerPath => Path.Combine(Root, "logs-first-contact.marker");

    /// <summary>The per-install seed this install registered with the log-ingestion service.</summary>
    public static string InstallSeedPath => Path.Combine(Root, "logs-install-seed");

    /// <summary>Stamped once the legacy NetworkSettings.xml import has run.</summary>
    public static string LegacyMigratedMarkerPath => Path.Combine(Root, "legacy-migrated.marker");

    /// <summary>The submission buffer of log records waiting to be sent.</summary>
    public static string LogBufferDirectory => Path.Combine(Root, "LogBuffer");
}

using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// One-shot <c>NetworkSettings.xml</c> → activation-history importer.
///
/// <para>Older versions of the manager kept on-premise seat-pool paths in a
/// <c>NetworkSettings.xml</c> file. This class finds those legacy files and lifts the paths
/// out into the activation history, mapping each legacy product ordinal to a registry
/// product id. Paths that do not exist on disk, or whose ordinal is unmapped, are skipped.</para>
///
/// <para><b>Idempotency.</b> A sentinel <see cref="NwProgramDataPaths.LegacyMigratedMarkerPath"/>
/// stops the importer from running a second time, so the history doesn't accumulate
/// duplicates. Delete the file to force a re-scan; <see cref="Rescan"/> runs the import
/// regardless of the sentinel.</para>
/// </summary>
internal sealed class LegacyNetworkSettingsMigration : ILegacyProductsMigration
{
    private readonly IActivationHistoryStore _historyStore;
    private readonly IProductRegistry _productRegistry;
    private readonly ISeatPoolReader _seatPoolReader;
    private readonly ILogger<LegacyNetworkSettingsMigration> _logger;
    private readonly Func<IEnumerable<string>> _candidateFilesProvider;
    private readonly string _markerPath;

    public LegacyNetworkSettingsMigration(
        IActivationHistoryStore historyStore,
        IProductRegistry productRegistry,
        ISeatPoolReader seatPoolReader,
        ILogger<LegacyNetworkSettingsMigration> logger)
        : this(
            historyStore,
            productRegistry,
            seatPoolReader,
            logger,
            candidateFilesProvider: EnumerateInstalledNetworkSettingsFiles,
            NwProgramDataPaths.LegacyMigratedMarkerPath)
    { }

    /// <summary>
    /// Test seam. Production passes the default ctor's <paramref name="candidateFilesProvider"/>
    /// (<see cref="EnumerateInstalledNetworkSettingsFiles"/>); tests inject a fixed list pointing
    /// at fixture files, so the migration runs without ever touching the real install folder,
    /// production registry, or process <c>CurrentDirectory</c>.
    /// </summary>
    internal LegacyNetworkSettingsMigration(
        IActivationHistoryStore historyStore,
        IProductRegistry productRegistry,
        ISeatPoolReader seatPoolReader,
        ILogger<LegacyNetworkSettingsMigration> logger,
        Func<IEnumerable<string>> candidateFilesProvider,
        string markerPath)
    {
        ArgumentNullException.ThrowIfNull(historyStore);
        ArgumentNullException.ThrowIfNull(productRegistry);
        ArgumentNullException.ThrowIfNull(seatPoolReader);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(candidateFilesProvider);
        ArgumentException.ThrowIfNullOrWhiteSpace(markerPath);
        _historyStore = historyStore;
        _productRegistry = productRegistry;
        _seatPoolReader = seatPoolReader;
        _logger = logger;
        _candidateFilesProvider = candidateFilesProvider;
        _markerPath = markerPath;
    }

    /// <inheritdoc />
    public void Run()
    {
        // The marker exists after any earlier Run, whether it succeeded or failed. Rescan never
        // checks it.
        if (File.Exists(_markerPath))
        {
            return;
        }
        // Stays 0 when MigrateOnce throws, so no success is logged after a failure.
        var imported = 0;
        try
        {
            imported = MigrateOnce();
        }
        catch (Exception ex)
        {
            // Don't let a corrupt file or a flaky FS keep us re-trying every launch — mark
            // the sentinel and move on. Deleting the marker file forces a re-run.
            _logger.LogWarning(ex, "Legacy NetworkSettings import failed; marking it complete so the legacy file is not re-read.");
        }
        finally
        {
            // Stamped after success and after failure alike. If stamping fails it is only logged,
            // and the next launch runs the import again.
            StampMarker();
        }
        if (imported > 0)
        {
            _logger.LogInformation("Imported {Count} legacy on-premise seat-pool path(s) into the activation history.", imported);
        }
    }

    /// <inheritdoc />
    public int Rescan()
    {
        try
        {
            // Rescan neither reads nor writes the marker. Duplicates are avoided only by the
            // history lookup in MigrateOnce.
            var imported = MigrateOnce();
            _logger.LogInformation("Re-scan imported {Count} legacy on-premise seat-pool path(s).", imported);
            return imported;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Legacy NetworkSettings re-scan failed.");
            return 0;
        }
    }

    /// <summary>
    /// Read every existing legacy file and lift the deduped, file-existing on-premise
    /// paths into the activation history. Returns the count of NEWLY imported paths (already-
    /// known paths are skipped, so re-running Rescan after a successful migration yields 0).
    /// </summary>
    private int MigrateOnce()
    {
        // A snapshot of paths already in the history. A null XmlPath becomes an empty string, and
        // matching ignores case the way Windows paths do.
        var existing = new HashSet<string>(
            _historyStore.GetAll().Select(e => e.XmlPath ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        // <path → productOrdinal> accumulator, first-found wins if the same path appears in more
        // than one legacy file.
        var imported = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Duplicate candidates are parsed once. Blank or missing files are skipped without
        // logging.
        foreach (var file in _candidateFilesProvider().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                continue;
            }
            IEnumerable<(string Path, int ProductOrdinal)> entries;
            try
            {
                // ReadOnPremisePaths is a lazy iterator. ToList makes its XML errors surface
                // inside this catch, not in the loop below, so one bad file skips only that file.
                entries = ReadOnPremisePaths(file).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Skipped an unreadable legacy NetworkSettings file at {Path}.", file);
                continue;
            }
            foreach (var (path, ordinal) in entries)
            {
                // First found wins, so candidates earlier in provider order take precedence. In
                // production that means registry install folders come before the exe, working,
                // Desktop and Documents folders.
                if (!imported.ContainsKey(path))
                {
                    imported[path] = ordinal;
                }
            }
        }

        var added = 0;
        foreach (var (filePath, ordinal) in imported)
        {
            if (existing.Contains(filePath))
            {
                continue;
            }
            // Both the ordinal map and the registry must resolve. An ordinal that maps to an id
            // the registry lacks is logged the same way as an unmapped ordinal.
            if (!LegacyOrdinalToProductId.TryGetValue(ordinal, out var productId)
                || !_productRegistry.TryGetByProductId(productId, out var product)
                || product is null)
            {
                _logger.LogInformation(
                    "Skipped a legacy entry with unmapped product ordinal {Ordinal} at {Path}.", ordinal, filePath);
                continue;
            }
            // Existence is checked only here, after dedupe and mapping, because paths listed in a
            // legacy file may be stale.
            if (!File.Exists(filePath))
            {
                _logger.LogInformation("Skipped a legacy on-premise path that no longer exists on disk: {Path}.", filePath);
                continue;
            }
            // A version header that cannot be read gives (0, 0) instead of skipping the entry.
            var (major, minor) = ReadVersionSafely(filePath);
            _historyStore.Add(new ActivationHistoryEntry(
                filePath, productId, product.ProductName, major, minor,
                new DateTimeOffset(File.GetLastWriteTime(filePath))));
            added++;
        }
        // Counts only entries actually added. Already-known, unmapped and missing paths are
        // excluded, so a repeat Rescan returns 0.
        return added;
    }

    /// <summary>
    /// Parse the legacy <c>NetworkSettings.xml</c> and return every
    /// <c>(filePath, productOrdinal)</c> pair: each non-blank <c>value</c> element whose
    /// <c>Product</c> attribute parses as an integer. Other elements are dropped silently.
    /// </summary>
    private static IEnumerable<(string Path, int ProductOrdinal)> ReadOnPremisePaths(string file)
    {
        // A file containing a DOCTYPE throws XmlException, and the caller logs it and skips the
        // file. A null resolver means no external resources are fetched.
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, // XXE guard — legacy file content isn't trusted XML
            XmlResolver = null,
        };
        XDocument doc;
        // This body runs on the first MoveNext, and the reader is closed before any element is
        // yielded.
        using (var reader = XmlReader.Create(file, readerSettings))
        {
            doc = XDocument.Load(reader);
        }

        // Matches value elements at any depth, but only those in no namespace.
        foreach (var valueNode in doc.Descendants("value"))
        {
            // XElement.Value concatenates all descendant text, and surrounding whitespace is
            // trimmed.
            var pathStr = (valueNode.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(pathStr))
            {
                continue;
            }
            // A missing or non-integer Product attribute drops the element. Negative ordinals
            // parse here and are rejected later by the ordinal map.
            if (int.TryParse(valueNode.Attribute("Product")?.Value, out var productOrdinal))
            {
                yield return (pathStr, productOrdinal);
            }
        }
    }

    /// <summary>
    /// Best-effort read of the imported file's <c>MajorVersion</c>/<c>MinorVersion</c> header.
    /// A corrupt or missing version yields <c>(0, 0)</c> rather than aborting the import.
    /// </summary>
    private (int Major, int Minor) ReadVersionSafely(string xmlPath)
    {
        try
        {
            // Throws on files that are not seat-pool XML. That is caught below so the entry is
            // still imported.
            var doc = _seatPoolReader.Read(xmlPath);
            return (doc.MajorVersion, doc.MinorVersion);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Could not read the version header from {Path}; recording 0.0.", xmlPath);
            return (0, 0);
        }
    }

    /// <summary>
    /// Stamp the legacy-migrated sentinel so the import doesn't run again.
    /// Empty-content marker — no payload, just the existence.
    /// </summary>
    private void StampMarker()
    {
        try
        {
            // For a bare file name this is empty, so no folder is created and the marker is
            // written relative to the working directory.
            var dir = Path.GetDirectoryName(_markerPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_markerPath, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not stamp the legacy-migrated marker at {Path}; the import may run again next launch.",
                _markerPath);
        }
    }

    // ==========================================================================================
    // Legacy candidate-location catalogue:
    //   A) each installed Network License Manager Uninstall key's InstallLocation
    //   B) the .exe directory + the working directory + Desktop + Documents
    //   each probed as <dir>\ZENRATOR\NetworkSettings.xml; Desktop / Documents also as <dir>\NetworkSettings.xml
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// The 32-bit Uninstall view is probed as well. A folder found in both views is deduped later.
    /// </summary>
    private const string UninstallKeyWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// A case-insensitive substring match, so any DisplayName containing this text counts, whatever
    /// else it says.
    /// </summary>
    private const string LegacyDisplayNameNeedle = "Network License Manager";

    /// <summary>
    /// Legacy on-premise <c>value</c> ordinal → ProductRegistry <c>ProductId</c>.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> LegacyOrdinalToProductId =
        new Dictionary<int, int> { [0] = 2, [1] = 4, [2] = 5, [3] = 1, [4] = 6 };

    /// <summary>
    /// Default candidate-file enumeration: registered install folders first, then the
    /// application, working, Desktop and Documents folders.
    /// </summary>
    private static IEnumerable<string> EnumerateInstalledNetworkSettingsFiles()
    {
        // Order matters because MigrateOnce keeps the first occurrence of each path.
        var installDirs = new List<string>();
        CollectLegacyInstallDirs(UninstallKey, installDirs);
        CollectLegacyInstallDirs(UninstallKeyWow, installDirs);

        installDirs.Add(AppContext.BaseDirectory);
        // A failed lookup yields an empty string, which the filter below drops.
        installDirs.Add(SafeGetCurrentDirectory());
        var desktop = SafeGetFolder(Environment.SpecialFolder.DesktopDirectory);
        var myDocs = SafeGetFolder(Environment.SpecialFolder.MyDocuments);
        installDirs.Add(desktop);
        installDirs.Add(myDocs);

        var candidates = new List<string>();
        foreach (var installDir in installDirs.Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            candidates.Add(Path.Combine(installDir, "ZENRATOR", "NetworkSettings.xml"));
        }
        // Desktop and Documents are also probed without the ZENRATOR subfolder.
        foreach (var listFolder in new[] { desktop, myDocs }
            .Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            candidates.Add(Path.Combine(listFolder, "NetworkSettings.xml"));
        }
        // Removes repeats, for example when the exe folder is also the working directory.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The process working directory, or an empty string if it cannot be read.
    /// </summary>
    private static string SafeGetCurrentDirectory()
    {
        try { return Environment.CurrentDirectory; }
        catch (Exception) { return string.Empty; }
    }

    private static string SafeGetFolder(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// Walk every subkey of <paramref name="uninstallSubKey"/>; any whose DisplayName contains
    /// "Network License Manager" has its (non-empty) InstallLocation appended to
    /// <paramref name="dirs"/>. Per-subkey exceptions are swallowed so one unreadable
    /// Uninstall entry doesn't shadow the rest of the listing.
    /// </summary>
    private static void CollectLegacyInstallDirs(string uninstallSubKey, List<string> dirs)
    {
        try
        {
            // Returns null when the key is absent, for example the WOW6432Node key on a 32-bit
            // system.
            using var parent = Registry.LocalMachine.OpenSubKey(uninstallSubKey);
            if (parent is null)
            {
                return;
            }
            foreach (var subName in parent.GetSubKeyNames())
            {
                try
                {
                    using var child = parent.OpenSubKey(subName);
                    if (child is null)
                    {
                        continue;
                    }
                    // A value of another type, such as a DWORD, reads as null and the subkey is
                    // skipped.
                    var displayName = child.GetValue("DisplayName") as string;
                    if (displayName is null || displayName.IndexOf(LegacyDisplayNameNeedle, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var installLocation = child.GetValue("InstallLocation") as string;
                    if (installLocation is not null && !string.IsNullOrWhiteSpace(installLocation))
                    {
                        dirs.Add(installLocation);
                    }
                }
                catch
                {
                    // Per-subkey hardening: swallow accessor faults, keep walking the rest.
                }
            }
        }
        catch
        {
            // OpenSubKey throws SecurityException/UnauthorizedAccessException on a registry
            // hive this process can't read. Treat as "no installs".
        }
    }
}

using System.Text.Json;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// one row in the activation-history list. The shape mirrors what the
/// user actually cares about (which file, which product/version, when
/// last activated) so the front page can render the table without
/// touching the XML.
/// </summary>
public sealed record ActivationHistoryEntry(
    string XmlPath,
    int ProductId,
    string ProductName,
    int MajorVersion,
    int MinorVersion,
    DateTimeOffset LastActivatedAt);

/// <summary>
/// Persistent activation history, stored at
/// <see cref="NwProgramDataPaths.ActivatedFilesPath"/> as a
/// JSON-serialised list of <see cref="ActivationHistoryEntry"/>.
/// All public methods are thread-safe via a coarse-grained lock — the
/// data size is small enough that contention is not a real worry.
/// </summary>
internal sealed class ActivationHistoryStore : IActivationHistoryStore
{
    private readonly string _filePath;
    private readonly ILogger<ActivationHistoryStore> _logger;
    private readonly object _gate = new();
    private List<ActivationHistoryEntry> _cache;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Production constructor. Resolves file path via
    /// <see cref="NwProgramDataPaths.ActivatedFilesPath"/>.
    /// </summary>
    public ActivationHistoryStore(ILogger<ActivationHistoryStore> logger)
        : this(DefaultFilePath(), logger)
    {
    }

    /// <summary>
    /// Test-friendly constructor — accepts an explicit file path so
    /// persistence tests can write into a temp folder.
    /// </summary>
    internal ActivationHistoryStore(string filePath, ILogger<ActivationHistoryStore> logger)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(logger);
        _filePath = filePath;
        _logger = logger;
        // Never throws for a missing, unreadable or malformed file. Any of these yields an empty
        // history, and the next save overwrites that file.
        _cache = LoadFromDisk();
    }

    /// <inheritdoc />
    public IReadOnlyList<ActivationHistoryEntry> GetAll()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can enumerate it outside the lock and never see later Add
            // or Remove changes.
            return _cache.ToArray();
        }
    }

    /// <inheritdoc />
    public void Add(ActivationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.XmlPath, nameof(entry));

        lock (_gate)
        {
            // Remove any prior entry with the same XmlPath (case-insensitive,
            // as Windows file paths are) so one file produces one row.
            _ = _cache.RemoveAll(e =>
                string.Equals(e.XmlPath, entry.XmlPath, StringComparison.OrdinalIgnoreCase));
            // Appending after the removal means re-activating a file moves its row to the end.
            // List order follows the latest activation, not the first.
            _cache.Add(entry);
            // Saving inside the lock keeps concurrent writes from interleaving. A failed save is
            // only logged, so memory can run ahead of disk until a later save succeeds.
            SaveToDisk();
        }
    }

    /// <inheritdoc />
    public void Remove(string xmlPath)
    {
        // Null is treated as empty, so Remove(null) or Remove("") also drops loaded entries whose
        // XmlPath is null.
        xmlPath ??= string.Empty;
        lock (_gate)
        {
            var removed = _cache.RemoveAll(e =>
                string.Equals(e.XmlPath ?? string.Empty, xmlPath, StringComparison.OrdinalIgnoreCase));
            // The file is rewritten only when something was actually removed.
            if (removed > 0)
            {
                SaveToDisk();
            }
        }
    }

    private static string DefaultFilePath()
    {
        return NwProgramDataPaths.ActivatedFilesPath;
    }

    private List<ActivationHistoryEntry> LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return [];
            }
            var raw = File.ReadAllText(_filePath);
            // A file holding the JSON literal null deserialises to null, which is treated as
            // empty.
            return JsonSerializer.Deserialize<List<ActivationHistoryEntry>>(raw, JsonOpts) ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read activation history at {Path}; starting empty.", _filePath);
            return [];
        }
    }

    private void SaveToDisk()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // A bare file name has no directory part, and then the file is written relative to the
            // current directory.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                _ = Directory.CreateDirectory(dir);
            }
            var serialized = JsonSerializer.Serialize(_cache, JsonOpts);
            File.WriteAllText(_filePath, serialized);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist activation history to {Path}.", _filePath);
        }
    }
}

using Microsoft.Extensions.Logging;

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>JSON-file <see cref="IConsentRibbonStateStore"/>.</summary>
internal sealed class ConsentRibbonStateStore : IConsentRibbonStateStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };

    private readonly string _filePath;
    private readonly ILogger<ConsentRibbonStateStore> _logger;

    /// <summary>Production path — file lives under the local AppData of the current user.</summary>
    public ConsentRibbonStateStore(ILogger<ConsentRibbonStateStore> logger)
        : this(DefaultFilePath(), logger)
    {
    }

    /// <summary>Test seam — point at any writable path.</summary>
    internal ConsentRibbonStateStore(string filePath, ILogger<ConsentRibbonStateStore> logger)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(logger);
        _filePath = filePath;
        _logger = logger;
    }

    /// <inheritdoc cref="IConsentRibbonStateStore.IsDismissed"/>
    public bool IsDismissed(int copyVersion)
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return false;
            }
            var json = File.ReadAllText(_filePath);
            var state = JsonSerializer.Deserialize<ConsentRibbonState>(json, JsonOpts);
            // A dismissal counts only for the same copy version, so new copy resurfaces the
            // ribbon. A file holding JSON null also reads as not dismissed.
            return state is not null && state.CopyVersion == copyVersion;
        }
        catch (Exception ex)
        {
            // Corrupt file / IO error — fail open: report NOT dismissed so the ribbon does
            // resurface (better to over-disclose than silently hide it).
            _logger.LogWarning(ex, "Failed to read consent-ribbon state at {Path}; treating as not dismissed.", _filePath);
            return false;
        }
    }

    /// <inheritdoc cref="IConsentRibbonStateStore.MarkDismissed"/>
    public void MarkDismissed(int copyVersion)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // The folder is created on first dismissal because nothing creates it earlier.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The whole file is overwritten, so only the latest dismissal is kept.
            var state = new ConsentRibbonState(DateTimeOffset.UtcNow, copyVersion);
            var json = JsonSerializer.Serialize(state, JsonOpts);
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            // Never throw from a UI command path; the ribbon simply resurfaces next launch.
            _logger.LogWarning(ex, "Failed to persist consent-ribbon dismissal to {Path}.", _filePath);
        }
    }

    /// <summary>
    /// Per-user local AppData, unlike the machine-wide NwProgramDataPaths folder, so each user
    /// dismisses separately.
    /// </summary>
    private static string DefaultFilePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENRATOR", "NetworkLicenseManager", "consent-ribbon.json");

    /// <summary>
    /// The JSON names are pinned, so renaming these members does not change the stored format or
    /// orphan existing files.
    /// </summary>
    private sealed record ConsentRibbonState(
        [property: JsonPropertyName("dismissedAtUtc")] DateTimeOffset DismissedAtUtc,
        [property: JsonPropertyName("copyVersion")] int CopyVersion);
}

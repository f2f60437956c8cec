using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.Qlm.Runtime;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WpfClipboard = global::System.Windows.Clipboard;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
/// Settings / Diagnostics tab. Bundles the small read-only signals support
/// asks for first: this install's hashed computer id, the configured QLM
/// server, last contact / activation attempt, and a one-click clipboard
/// export of the diagnostics blob.
/// </summary>
internal sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IComputerIdProvider _computerIdProvider;
    private readonly IComputerIdHasher _hasher;
    private readonly IQlmVersionClient _versionClient;
    private readonly NetworkLicenseManagerOptions _options;
    private readonly IInstallationGuideLauncher _installationGuide;
    private readonly ILogger<SettingsViewModel> _logger;

    [ObservableProperty]
    private string _computerIdHashPrefix = "unknown";

    [ObservableProperty]
    private string _licenseServerUrl = string.Empty;

    [ObservableProperty]
    private string _serverStatus = "Unknown";

    [ObservableProperty]
    private DateTimeOffset? _lastServerContact;

    [ObservableProperty]
    private DateTimeOffset? _lastActivationAttempt;

    [ObservableProperty]
    private bool _isPinging;

    public SettingsViewModel(
        IComputerIdProvider computerIdProvider,
        IComputerIdHasher hasher,
        IQlmVersionClient versionClient,
        IOptions<NetworkLicenseManagerOptions> options,
        IInstallationGuideLauncher installationGuide,
        ILogger<SettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(computerIdProvider);
        ArgumentNullException.ThrowIfNull(hasher);
        ArgumentNullException.ThrowIfNull(versionClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(installationGuide);
        ArgumentNullException.ThrowIfNull(logger);
        _computerIdProvider = computerIdProvider;
        _hasher = hasher;
        _versionClient = versionClient;
        // The options value is read once here and this instance is used for the view-model's
        // lifetime.
        _options = options.Value;
        _installationGuide = installationGuide;
        _logger = logger;

        Refresh();
    }

    /// <summary>
    /// Opens the installation guide via the installation-guide launcher.
    /// </summary>
    [RelayCommand]
    private Task OpenInstallationGuideAsync()
    {
        // No cancellation is passed, so the open cannot be cancelled from here.
        return _installationGuide.OpenAsync(default);
    }

    [RelayCommand]
    private void Refresh()
    {
        try
        {
            var raw = _computerIdProvider.GetComputerId();
            // Only the hasher's prefix is stored. A blank id and a thrown error both show
            // "unavailable".
            ComputerIdHashPrefix = string.IsNullOrWhiteSpace(raw)
                ? "unavailable"
                : _hasher.HashPrefix(raw);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve computer id for settings.");
            ComputerIdHashPrefix = "unavailable";
        }

        // The URL is copied from options on every Refresh, which replaces any value set in
        // between.
        LicenseServerUrl = _options.QlmPublicBaseAddress;
    }

    /// <summary>
    /// Numeric product id used as the parameter for the lightweight
    /// "ping" version lookup.
    /// </summary>
    private const int PingProbeProductId = 2;

    /// <summary>
    /// Version parameters paired with the ping product id.
    /// </summary>
    private const int PingProbeMajorVersion = 25;
    private const int PingProbeMinorVersion = 0;

    [RelayCommand]
    private async Task PingServerAsync()
    {
        // A blank URL returns before IsPinging is set, so no request is made and the busy flag is
        // never raised. A malformed non-blank URL makes new Uri throw, and the catch below reports
        // it as "Unreachable".
        if (string.IsNullOrWhiteSpace(LicenseServerUrl))
        {
            ServerStatus = "No URL configured";
            return;
        }
        IsPinging = true;
        ServerStatus = "Checking...";
        try
        {
            // A version lookup that completes without throwing counts as
            // "server reachable".
            var version = await _versionClient.GetLatestVersionAsync(
                new Uri(LicenseServerUrl),
                PingProbeProductId,
                PingProbeMajorVersion,
                PingProbeMinorVersion,
                CancellationToken.None).ConfigureAwait(true);

            // An empty version still counts as reachable. The raw server response is shown
            // instead, or a fixed note if that is empty too. The await above uses
            // ConfigureAwait(true) so these bound properties are set back on the UI context.
            if (string.IsNullOrWhiteSpace(version.Version))
            {
                var rawBody = string.IsNullOrWhiteSpace(version.ServerResponse)
                    ? "server returned an empty version"
                    : version.ServerResponse;
                ServerStatus = $"Reachable (server responded with: {rawBody})";
            }
            else
            {
                ServerStatus = "Reachable";
            }
            // Only updated after a lookup that does not throw. A failed ping keeps the previous
            // contact time.
            LastServerContact = DateTimeOffset.Now;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "License-server ping failed.");
            ServerStatus = "Unreachable: " + ex.Message;
        }
        finally
        {
            // Reset in finally so the busy flag clears on both success and failure.
            IsPinging = false;
        }
    }

    [RelayCommand]
    private void CopyDiagnostics()
    {
        var blob = BuildDiagnosticsBlob();
        try
        {
            // Only COMException is caught. Any other exception from SetText propagates to the
            // command.
            WpfClipboard.SetText(blob);
        }
        catch (COMException cex)
        {
            // Clipboard owned by another process is a non-fatal environmental
            // condition. The user can retry, so it is only logged.
            _logger.LogDebug(cex, "Clipboard briefly unavailable; diagnostics copy skipped.");
        }
    }

    /// <summary>
    /// True once the UI has resolved a usable log directory on disk and the
    /// folder is actually present so <see cref="OpenLogFolderCommand"/> has
    /// somewhere to land in Explorer.
    /// </summary>
    public bool HasLogFolder =>
        !string.IsNullOrWhiteSpace(_options.LogDirectory) && Directory.Exists(_options.LogDirectory);

    /// <summary>
    /// Display-friendly log directory path, with a fallback string when no
    /// directory was configured at startup.
    /// </summary>
    public string LogDirectoryDisplay =>
        string.IsNullOrWhiteSpace(_options.LogDirectory) ? "(not configured)" : _options.LogDirectory;

    /// <summary>
    /// Opens the configured log folder in Windows Explorer so support can
    /// inspect the log files without hunting for the path manually.
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        // Checked again when the command runs, because the folder can be deleted after the view
        // binds.
        if (!HasLogFolder)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell resolve explorer.exe. Start failures are only logged.
            _ = Process.Start(new ProcessStartInfo(
                "explorer.exe",
                _options.LogDirectory)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open log folder at {Path}.", _options.LogDirectory);
        }
    }

    /// <summary>Stamp the last-activation-attempt indicator.</summary>
    public void RecordActivationAttempt(DateTimeOffset when)
    {
        LastActivationAttempt = when;
    }

    public string BuildDiagnosticsBlob()
    {
        var sb = new StringBuilder();
        _ = sb.AppendLine("ZENRATOR Network License Manager -- support diagnostics");
        _ = sb.AppendLine($"Captured: {DateTimeOffset.Now:O}");
        _ = sb.AppendLine($"Computer ID hash prefix: {ComputerIdHashPrefix}");
        _ = sb.AppendLine($"License server URL: {LicenseServerUrl}");
        _ = sb.AppendLine($"Server status: {ServerStatus}");
        // The "O" round-trip format with invariant culture gives the same text on any locale. An
        // unset value prints "never".
        _ = sb.AppendLine(FormattableString.Invariant($"Last server contact: {(LastServerContact.HasValue ? LastServerContact.Value.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture) : "never")}"));
        _ = sb.AppendLine(FormattableString.Invariant($"Last activation attempt: {(LastActivationAttempt.HasValue ? LastActivationAttempt.Value.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture) : "never")}"));
        _ = sb.AppendLine($"Log folder: {LogDirectoryDisplay}");
        return sb.ToString();
    }
}

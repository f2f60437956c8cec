using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.Analytics.Client;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
/// View-model for the main window's "Products" tab. Drives the floating-license
/// list-and-manage experience: bind to <see cref="Rows"/>, import an existing
/// pool file through <see cref="AddExistingFileCommand"/>, and force a
/// rehydration through <see cref="RefreshCommand"/>.
///
/// <para>
/// Rows are built from the persisted activation history
/// (<see cref="IActivationHistoryStore"/>). History entries whose XML path is
/// empty or whose file no longer exists on disk are removed from the store
/// while the rows are rebuilt. Legacy licences can be pulled in on demand via
/// <see cref="RescanLegacyCommand"/>.
/// </para>
///
/// <para><b>Status messages.</b> <see cref="StatusMessage"/> carries
/// transient feedback (e.g. a read failure after a file pickup).
/// Removal of single entries is handled via the per-row
/// <see cref="NetworkProductRowViewModel.RemoveRequested"/> event.
/// </para>
/// </summary>
internal sealed partial class ProductsTabViewModel : ObservableObject
{
    /// <summary>Backing store; externally observable via <see cref="Rows"/>.</summary>
    public ObservableCollection<NetworkProductRowViewModel> Rows { get; } = new();

    private readonly IActivationHistoryStore _historyStore;
    private readonly ISeatPoolReader _seatPoolReader;
    private readonly IFilePickerService _filePicker;
    private readonly IProductRegistry _productRegistry;
    private readonly ISeatPoolMutator _seatPoolMutator;
    private readonly Func<ISeatPoolFileWatcher> _watcherFactory;
    private readonly IComputerIdProvider _computerIdProvider;
    private readonly IAnalyticsClient _analyticsClient;
    private readonly IOnPremiseDeactivator _deactivator;
    private readonly ILegacyProductsMigration _legacyMigration;
    private readonly NwSessionContext _session;
    private readonly IInstallationGuideLauncher _installationGuide;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ProductsTabViewModel> _logger;

    /// <summary>
    /// Live status for callers / tests to assert on. Surfaced on the Products
    /// tab via a small inline banner.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>Constructs the view-model and performs the initial refresh.</summary>
    public ProductsTabViewModel(
        IActivationHistoryStore historyStore,
        ISeatPoolReader seatPoolReader,
        IFilePickerService filePicker,
        IProductRegistry productRegistry,
        ISeatPoolMutator seatPoolMutator,
        Func<ISeatPoolFileWatcher> watcherFactory,
        IComputerIdProvider computerIdProvider,
        IAnalyticsClient analyticsClient,
        IOnPremiseDeactivator deactivator,
        ILegacyProductsMigration legacyMigration,
        NwSessionContext session,
        IInstallationGuideLauncher installationGuide,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(historyStore);
        ArgumentNullException.ThrowIfNull(seatPoolReader);
        ArgumentNullException.ThrowIfNull(filePicker);
        ArgumentNullException.ThrowIfNull(productRegistry);
        ArgumentNullException.ThrowIfNull(seatPoolMutator);
        ArgumentNullException.ThrowIfNull(watcherFactory);
        ArgumentNullException.ThrowIfNull(computerIdProvider);
        ArgumentNullException.ThrowIfNull(analyticsClient);
        ArgumentNullException.ThrowIfNull(deactivator);
        ArgumentNullException.ThrowIfNull(legacyMigration);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(installationGuide);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _historyStore = historyStore;
        _seatPoolReader = seatPoolReader;
        _filePicker = filePicker;
        _productRegistry = productRegistry;
        _seatPoolMutator = seatPoolMutator;
        _watcherFactory = watcherFactory;
        _computerIdProvider = computerIdProvider;
        _analyticsClient = analyticsClient;
        _deactivator = deactivator;
        _legacyMigration = legacyMigration;
        _session = session;
        _installationGuide = installationGuide;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ProductsTabViewModel>();

        Refresh();
    }

    /// <summary>
    /// Opens the installation guide. See <see cref="IInstallationGuideLauncher"/>.
    /// </summary>
    [RelayCommand]
    private Task OpenInstallationGuideAsync()
        => _installationGuide.OpenAsync();

    /// <summary>
    /// Test-and-binding helper: <c>true</c> when there are no rows, so the
    /// view can flip between the placeholder notice and the list.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// Rebuilds <see cref="Rows"/> from the persisted activation history.
    /// Called from the constructor, the Refresh button, and after imports,
    /// removals and legacy re-scans.
    ///
    /// <para>Entries with an empty XML path or a missing file are removed
    /// from the history store and get no row.</para>
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        using IDisposable? scope = BeginSessionScope();

        // Release per-row resources before discarding the collection.
        foreach (NetworkProductRowViewModel row in Rows)
        {
            // Unsubscribe before disposing so that a discarded row can no longer call
            // OnRowRemoveRequested and start another rebuild.
            row.RemoveRequested -= OnRowRemoveRequested;
            row.Dispose();
        }

        // Clear only after the loop, because the loop needs the old rows in Rows to find what to
        // dispose.
        Rows.Clear();

        ILogger<NetworkProductRowViewModel> rowLogger = _loggerFactory.CreateLogger<NetworkProductRowViewModel>();

        // Sort order is store-driven.
        foreach (ActivationHistoryEntry entry in _historyStore.GetAll())
        {
            // Self-heal: drop any persisted entry whose XmlPath is empty.
            if (string.IsNullOrWhiteSpace(entry.XmlPath))
            {
                _logger.LogInformation(
                    "Purged orphan activation-history entry with empty XmlPath (ProductName={ProductName}, ProductId={ProductId}).",
                    entry.ProductName, entry.ProductId);
                _historyStore.Remove(entry.XmlPath);
                continue;
            }

            // Self-heal: drop any entry whose file no longer exists on disk.
            if (!File.Exists(entry.XmlPath))
            {
                _logger.LogInformation(
                    "Purged orphan activation-history entry pointing to missing on-disk XML at {Path} (ProductName={ProductName}).",
                    entry.XmlPath, entry.ProductName);
                _historyStore.Remove(entry.XmlPath);
                continue;
            }

            // A read failure yields 0 seats, so the row is still added and one bad file does not
            // stop the rebuild.
            int seats = ReadSeatsSafely(entry.XmlPath);
            // The resolved name goes onto a copy made with `with`. The store entry itself is not
            // rewritten here.
            ActivationHistoryEntry displayEntry = ResolveDisplayEntry(entry);

            NetworkProductRowViewModel row = new(
                displayEntry,
                seats,
                _seatPoolMutator,
                _watcherFactory,
                _computerIdProvider,
                _analyticsClient,
                rowLogger,
                _deactivator,
                _productRegistry);

            row.RemoveRequested += OnRowRemoveRequested;
            Rows.Add(row);
        }

        // Any earlier message is replaced here: with rows it is cleared, and with no rows the
        // empty-list notice is shown.
        StatusMessage = Rows.Count == 0
            ? "No activated XMLs yet. Click \"Add existing file\" to import one, or activate a key on the Activation tab."
            : null;

        // IsEmpty is computed from Rows and has no backing field, so its change has to be raised
        // by hand after each rebuild.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Opens a logging scope stamping <c>SessionId</c>,
    /// <c>launch_mode</c> and (when present)
    /// <c>parent_session_id</c> onto the log entries emitted while it is open.
    /// </summary>
    private IDisposable? BeginSessionScope()
    {
        Dictionary<string, object> scope = new()
        {
            ["SessionId"] = _session.SessionId,
            ["launch_mode"] = _session.LaunchMode
        };

        if (!string.IsNullOrWhiteSpace(_session.ParentSessionId))
        {
            scope["parent_session_id"] = _session.ParentSessionId;
        }

        return _logger.BeginScope(scope);
    }

    /// <summary>
    /// Resolves the row's display name. Entries with a known product id take
    /// the registry's product name; otherwise the name is inferred from the
    /// file name.
    /// </summary>
    private ActivationHistoryEntry ResolveDisplayEntry(ActivationHistoryEntry entry)
    {
        // Imported files are recorded with ProductId 0, so this guard sends them straight to the
        // file-name inference below without a registry lookup by id.
        if (entry.ProductId > 0 && _productRegistry.TryGetByProductId(entry.ProductId, out ProductDescriptor descriptor))
        {
            return entry with { ProductName = descriptor.ProductName };
        }

        string inferredName = InferProductName(entry.XmlPath);
        if (!string.Equals(inferredName, entry.ProductName, StringComparison.Ordinal))
        {
            return entry with { ProductName = inferredName };
        }

        return entry;
    }

    /// <summary>Prompts the user to pick an XML file and adds it to the history if accepted.</summary>
    [RelayCommand]
    private void AddExistingFile()
    {
        string? picked = _filePicker.PickSeatPoolOpenPath();
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        TryImport(picked);
    }

    [RelayCommand]
    private void RescanLegacy()
    {
        int importedFromLegacy = _legacyMigration.Rescan();
        // Refresh must run before the status is set, because Refresh overwrites StatusMessage with
        // null or the empty-list notice. For example, 1 import gives "licence" and 2 give
        // "licences".
        Refresh();
        StatusMessage = importedFromLegacy > 0
            ? $"Re-scan imported {importedFromLegacy} existing licence{(importedFromLegacy == 1 ? "" : "s")} from the legacy Network License Manager."
            : "Re-scan found no additional existing licences to import.";
    }

    /// <summary>
    /// Reads the input file through the seat-pool reader and, when readable,
    /// adds it to the activation history. Used by <see cref="AddExistingFile"/>
    /// and <see cref="TryFocusSeatPool"/>.
    /// </summary>
    private bool TryImport(string xmlPath)
    {
        QlmFloatingLicensesDocument document;

        try
        {
            document = _seatPoolReader.Read(xmlPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read seat-pool XML at {Path}.", xmlPath);
            // Refresh is not called on this path, so this message stays visible until the next
            // rebuild.
            StatusMessage = $"Could not read \"{xmlPath}\": {ex.Message}";
            return false;
        }

        ActivationHistoryEntry entry = new(
            XmlPath: xmlPath,
            // ProductId isn't carried in the floating-licenses XML, so
            // the imported file is recorded with a zero id; the display name
            // is inferred from the file name.
            ProductId: 0,
            ProductName: InferProductName(xmlPath),
            MajorVersion: document.MajorVersion,
            MinorVersion: document.MinorVersion,
            LastActivatedAt: DateTimeOffset.Now);

        // Refresh re-checks File.Exists, so the new entry only gets a row while its file is still
        // on disk. Refresh also replaces the status message.
        _historyStore.Add(entry);
        Refresh();
        return true;
    }

    /// <summary>
    /// Expands the seats of the row matching the supplied target.
    /// When <paramref name="xmlPath"/> names an existing file, the row for
    /// that path is used; if there is none yet, the file is imported first.
    /// Otherwise the rows' pool files are searched for
    /// <paramref name="activationKey"/>.
    ///
    /// Returns <c>true</c> when a row is now focused, <c>false</c> when no
    /// row could be located.
    /// </summary>
    public bool TryFocusSeatPool(string? xmlPath, string? activationKey)
    {
        NetworkProductRowViewModel? target = null;

        // A blank or missing path skips the path lookup and goes straight to matching by
        // activation key.
        if (!string.IsNullOrWhiteSpace(xmlPath) && File.Exists(xmlPath))
        {
            target = FindRowByPath(xmlPath);

            // No row yet for this path: import the file and look again.
            if (target is null && TryImport(xmlPath))
            {
                target = FindRowByPath(xmlPath);
            }
        }

        // Otherwise, fall back to matching the activation key inside the
        // existing floating XMLs.
        if (target is null && !string.IsNullOrWhiteSpace(activationKey))
        {
            target = FindRowByActivationKey(activationKey);
        }

        if (target is null)
        {
            return false;
        }

        target.IsSeatsExpanded = true;
        return true;
    }

    private NetworkProductRowViewModel? FindRowByPath(string xmlPath)
    {
        string normalised = NormalizePath(xmlPath);

        foreach (NetworkProductRowViewModel row in Rows)
        {
            // Both sides go through GetFullPath and are compared ignoring case, so a relative path
            // or different casing still finds the same row. A relative path is resolved against
            // the process's current directory.
            if (string.Equals(NormalizePath(row.XmlPath), normalised, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        return null;
    }

    private NetworkProductRowViewModel? FindRowByActivationKey(string activationKey)
    {
        foreach (NetworkProductRowViewModel row in Rows)
        {
            try
            {
                // Every pool file is read again on each lookup, and the first row in Rows order
                // that matches wins.
                QlmFloatingLicensesDocument doc = _seatPoolReader.Read(row.XmlPath);
                // A document with a blank key never matches, even if the requested key is also
                // blank. Callers only pass non-blank keys.
                if (!string.IsNullOrWhiteSpace(doc.ActivationKey)
                    && string.Equals(doc.ActivationKey, activationKey, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }
            catch (Exception ex)
            {
                // Unreadable pools are skipped so that the search carries on with the remaining
                // rows.
                _logger.LogDebug(ex, "Skipped unreadable pool at {Path} during key match.", row.XmlPath);
            }
        }

        return null;
    }

    private static string NormalizePath(string path)
    {
        // GetFullPath throws on malformed paths. Falling back to the raw string keeps the
        // comparison going instead of aborting the lookup.
        try { return Path.GetFullPath(path); }
        catch (Exception) { return path; }
    }

    /// <summary>
    /// Strips the "Floating" suffix from the file name and resolves the
    /// remaining product-key prefix against the product registry to derive a
    /// product name for files without a product id.
    /// </summary>
    private string InferProductName(string xmlPath)
    {
        string stem = Path.GetFileNameWithoutExtension(xmlPath);
        // The length check rejects a stem that is exactly "Floating", which would leave an empty
        // prefix. Such a stem falls through to "Imported file".
        if (stem.EndsWith("Floating", StringComparison.OrdinalIgnoreCase)
            && stem.Length > "Floating".Length)
        {
            // Drops the last 8 characters ("Floating".Length). For example, stem "ABCFloating"
            // gives prefix "ABC", and a case-insensitive match such as "abcfloating" gives "abc".
            string prefix = stem[..^"Floating".Length];
            // A prefix made only of whitespace, such as the stem "  Floating", also falls back to
            // the generic name.
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return "Imported file";
            }

            if (_productRegistry.TryGetByProductKeyPrefix(prefix, out ProductDescriptor prefixMatch))
            {
                return prefixMatch.ProductName;
            }

            // If the registry does not know the prefix, the raw prefix from the file name is shown
            // as the product name.
            return prefix;
        }

        return "Imported file";
    }

    /// <summary>
    /// Reads the seat count, swallowing IO/parse errors so a single corrupted
    /// file does not blow up the whole tab. Logs at warning so this is still
    /// discoverable in the configured log destination.
    /// </summary>
    private int ReadSeatsSafely(string xmlPath)
    {
        if (string.IsNullOrWhiteSpace(xmlPath))
        {
            // Nothing to read; report zero seats.
            return 0;
        }

        try
        {
            QlmFloatingLicensesDocument document = _seatPoolReader.Read(xmlPath);
            // One seat per node. A document with no Nodes array counts as 0 seats.
            return document.Nodes?.Length ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read seats from {Path}; reporting 0.", xmlPath);
            return 0;
        }
    }

    private void OnRowRemoveRequested(object? sender, EventArgs e)
    {
        // Events raised by anything other than a row are ignored.
        if (sender is not NetworkProductRowViewModel row)
        {
            return;
        }

        // The entry is removed by path. Refresh below then disposes every row, including the
        // sender.
        _historyStore.Remove(row.XmlPath);
        Refresh(); // also re-subscribes to fresh row instances
    }
}

/// <summary>
/// Event args for the <see cref="NetworkProductRowViewModel.ConfirmReleaseRequested"/>
/// event. The subscriber shows a confirmation dialog before the seat is
/// removed from the on-disk pool.
/// </summary>
internal sealed class ConfirmReleaseEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public ConfirmReleaseEventArgs(string computerId, bool isCurrentMachine)
    {
        ComputerId = computerId;
        IsCurrentMachine = isCurrentMachine;
    }

    /// <summary>The <c>Name</c> attribute of the node the user wants to release.</summary>
    public string ComputerId { get; }

    /// <summary>Whether <see cref="ComputerId"/> was recognised as the current machine.</summary>
    public bool IsCurrentMachine { get; }

    /// <summary>
    /// Set by the subscriber; <c>true</c> means the user confirmed the release,
    /// <c>false</c> means it was cancelled and the on-disk pool should not be touched.
    /// </summary>
    public bool Confirmed { get; set; }
}

/// <summary>
/// Event args for
/// <see cref="NetworkProductRowViewModel.DriftDetected"/>.
/// Carries the <c>Name</c> attribute of the node the user acted on so
/// the subscriber can format a message that names the affected seat.
/// </summary>
internal sealed class SeatPoolDriftEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public SeatPoolDriftEventArgs(string computerId) => ComputerId = computerId;

    /// <summary>The <c>Name</c> attribute of the node the user was acting on.</summary>
    public string ComputerId { get; }
}

/// <summary>
/// Event args for <see cref="NetworkProductRowViewModel.NodeAlreadyGone"/>.
/// Carries the <c>Name</c> attribute of the node that is no longer in the pool.
/// </summary>
internal sealed class SeatNodeGoneEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public SeatNodeGoneEventArgs(string computerId) => ComputerId = computerId;

    /// <summary>The <c>Name</c> attribute of the node whose removal was observed.</summary>
    public string ComputerId { get; }
}

/// <summary>
/// Event args for <see cref="NetworkProductRowViewModel.SeatPoolError"/>.
/// Carries a human-readable error message.
/// </summary>
internal sealed class SeatPoolErrorEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public SeatPoolErrorEventArgs(string errorMessage) => ErrorMessage = errorMessage;

    /// <summary>Human-readable message rendered to the user.</summary>
    public string ErrorMessage { get; }
}

/// <summary>
/// Event args for
/// <see cref="NetworkProductRowViewModel.ConfirmDeactivateRequested"/>.
/// Subscribers prompt the user with a confirmation naming the
/// product, then record the answer in <see cref="Confirmed"/>.
/// </summary>
internal sealed class ConfirmDeactivateEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public ConfirmDeactivateEventArgs(string productName, string xmlPath)
    {
        ProductName = productName;
        XmlPath = xmlPath;
    }

    /// <summary>Display name of the product about to be deactivated.</summary>
    public string ProductName { get; }

    /// <summary>Path of the licence file the user wants to remove.</summary>
    public string XmlPath { get; }

    /// <summary>
    /// Set by the subscriber; <c>true</c> means the user confirmed and
    /// the deactivation may proceed.
    /// </summary>
    public bool Confirmed { get; set; }
}

/// <summary>
/// Event args for
/// <see cref="NetworkProductRowViewModel.DeactivateCompleted"/>.
/// Carries the outcome of the deactivation.
/// </summary>
internal sealed class DeactivateResultEventArgs : EventArgs
{
    /// <summary>Constructs the event args.</summary>
    public DeactivateResultEventArgs(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    /// <summary>True when the deactivate flow completed cleanly; false otherwise.</summary>
    public bool Success { get; }

    /// <summary>Human-readable summary suitable for a message box.</summary>
    public string Message { get; }
}

/// <summary>
/// One row per node in a floating-licenses XML.
/// </summary>
internal sealed partial class SeatViewModel : ObservableObject
{
    /// <summary>Constructs a new row view-model wrapping a single XML node.</summary>
    public SeatViewModel(
        QlmFloatingLicensesNode node,
        string sourceContentHash,
        bool isCurrentMachine,
        Func<SeatViewModel, Task> releaseCallback)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A null, empty or whitespace hash throws ArgumentException, so SourceContentHash is never
        // blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceContentHash);
        ArgumentNullException.ThrowIfNull(releaseCallback);

        // A missing Name or ActivationDate becomes an empty string instead of null.
        ComputerId = node.Name ?? string.Empty;
        ActivationDate = node.ActivationDate ?? string.Empty;
        // Only "True" in any casing means offline. A missing or other value shows as Online.
        IsOffline = string.Equals(node.Offline, "True", StringComparison.OrdinalIgnoreCase);
        IsCurrentMachine = isCurrentMachine;
        SourceContentHash = sourceContentHash;

        _releaseCallback = releaseCallback;
    }

    private readonly Func<SeatViewModel, Task> _releaseCallback;

    /// <summary>Raw <c>Name</c> attribute from the XML node.</summary>
    public string ComputerId { get; }

    /// <summary>Raw <c>ActivationDate</c> attribute from the XML node.</summary>
    public string ActivationDate { get; }

    /// <summary>True when the XML node has the <c>Offline</c> attribute set to <c>True</c>.</summary>
    public bool IsOffline { get; }

    /// <summary>True when this row's <see cref="ComputerId"/> matches the current machine.</summary>
    public bool IsCurrentMachine { get; }

    /// <summary>Content hash of the XML payload this node was extracted from.</summary>
    public string SourceContentHash { get; }

    /// <summary>Computer identifier rendered in the UI; appended (this machine) when the row represents the current machine.</summary>
    public string ComputerIdDisplay => IsCurrentMachine
        ? $"{ComputerId} (this machine)"
        : ComputerId;

    /// <summary>Human-readable network status.</summary>
    public string OfflineDisplay => IsOffline ? "Offline" : "Online";

    /// <summary>Releases the seat from the pool file via the parent view-model.</summary>
    [RelayCommand]
    private Task ReleaseAsync() => _releaseCallback(this);

}

using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.Analytics.Client;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
/// ViewModel row for one entry in the Network Licensed Products list box. A single row carries the
/// activation's identity (product name, version, XML path) plus - once expanded - the live seat
/// pool read from the seat-pool file at <see cref="XmlPath"/>.
///
/// <para>The row-level <see cref="RemoveCommand"/> is the "forget the import" action;
/// <see cref="DeactivateCommand"/> deactivates the license on the server and, on success, removes
/// the row. Individual seats can be released from the expanded seat list.</para>
/// </summary>
internal sealed partial class NetworkProductRowViewModel : ObservableObject, IDisposable
{
    private readonly ActivationHistoryEntry _entry;
    /// <summary>
    /// Null on the two-argument ctor. Every seat-pool action then returns early, and the row shows
    /// only the entry's identity and the seeded seat count.
    /// </summary>
    private readonly ISeatPoolMutator? _mutator;
    private readonly Func<ISeatPoolFileWatcher>? _watcherFactory;
    private readonly IComputerIdProvider? _computerIdProvider;
    private readonly IAnalyticsClient? _analytics;
    private readonly ILogger? _logger;
    // Optional: Deactivate needs the deactivator and the product registry to resolve the row's
    // product. Null on the shorter ctors -> Deactivate simply does nothing.
    private readonly IOnPremiseDeactivator? _deactivator;
    private readonly IProductRegistry? _productRegistry;
    private ISeatPoolFileWatcher? _watcher;
    /// <summary>
    /// Hash of the last successful read, sent as the expected hash when a seat is released so that
    /// a file changed in between is rejected. Cleared whenever a read fails.
    /// </summary>
    private string? _currentSnapshotHash;
    private string? _currentActivationKey;
    /// <summary>
    /// Cached after the first lookup, including the empty string on failure, so a throwing provider
    /// is asked only once per row.
    /// </summary>
    private string? _cachedLocalComputerId;
    /// <summary>
    /// Set only after a load finishes while the row is still expanded. DetachWatcher resets it.
    /// </summary>
    private bool _seatsLoaded;
    private bool _disposed;

    public NetworkProductRowViewModel(ActivationHistoryEntry entry, int seatsInUse)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _entry = entry;
        // Not validated. The first successful seat read replaces it with the real count.
        SeatsInUse = seatsInUse;
    }

    public NetworkProductRowViewModel(
        ActivationHistoryEntry entry,
        int seatsInUse,
        ISeatPoolMutator mutator,
        Func<ISeatPoolFileWatcher> watcherFactory,
        IComputerIdProvider computerIdProvider,
        IAnalyticsClient analyticsClient,
        ILogger<NetworkProductRowViewModel> logger)
        : this(entry, seatsInUse)
    {
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(watcherFactory);
        ArgumentNullException.ThrowIfNull(computerIdProvider);
        ArgumentNullException.ThrowIfNull(analyticsClient);
        ArgumentNullException.ThrowIfNull(logger);
        _mutator = mutator;
        _watcherFactory = watcherFactory;
        _computerIdProvider = computerIdProvider;
        _analytics = analyticsClient;
        _logger = logger;
    }

    /// <summary>
    /// Adds the deactivator and product registry to the seat-pool ctor so the row can deactivate
    /// its license on the server.
    /// </summary>
    public NetworkProductRowViewModel(
        ActivationHistoryEntry entry,
        int seatsInUse,
        ISeatPoolMutator mutator,
        Func<ISeatPoolFileWatcher> watcherFactory,
        IComputerIdProvider computerIdProvider,
        IAnalyticsClient analyticsClient,
        ILogger<NetworkProductRowViewModel> logger,
        IOnPremiseDeactivator deactivator,
        IProductRegistry productRegistry)
        : this(entry, seatsInUse, mutator, watcherFactory, computerIdProvider, analyticsClient, logger)
    {
        ArgumentNullException.ThrowIfNull(deactivator);
        ArgumentNullException.ThrowIfNull(productRegistry);
        _deactivator = deactivator;
        _productRegistry = productRegistry;
    }

    public ObservableCollection<SeatViewModel> Seats { get; } = new();

    public string ProductName => _entry.ProductName;
    public int   MajorVersion => _entry.MajorVersion;
    public int   MinorVersion => _entry.MinorVersion;
    public string XmlPath     => _entry.XmlPath;

    /// <summary>The activated version as <c>V{Major}</c> (e.g. 2.1 → "V2"), shown beside the logo.</summary>
    public string VersionDisplay => $"V{MajorVersion}";

    /// <summary>
    /// Pack URI of the per-product logo, matched by <c>ProductId</c>. <c>ProductId == 0</c> is the
    /// imported-file row, which carries no registry product → empty; an unmapped id also falls back
    /// to empty so the logo column stays blank rather than naming the wrong product.
    /// </summary>
    public string LogoUri => _entry.ProductId switch
    {
        1 => "pack://application:,,,/ZENRATOR.NetworkLicenseManager.Ui;component/Resources/Images/ProductLogos/StringerASPECLogo.png",
        2 => "pack://application:,,,/ZENRATOR.NetworkLicenseManager.Ui;component/Resources/Images/ProductLogos/CivilSiteDesignLogo.png",
        4 => "pack://application:,,,/ZENRATOR.NetworkLicenseManager.Ui;component/Resources/Images/ProductLogos/StringerTopoLogo.png",
        5 => "pack://application:,,,/ZENRATOR.NetworkLicenseManager.Ui;component/Resources/Images/ProductLogos/CorridorEZLogo.png",
        6 => "pack://application:,,,/ZENRATOR.NetworkLicenseManager.Ui;component/Resources/Images/ProductLogos/SiteLevellerLogo.png",
        _ => string.Empty,
    };
    public DateTimeOffset LastActivatedAt => _entry.LastActivatedAt;
    public ActivationHistoryEntry Entry => _entry;
    /// <summary>
    /// In a custom format ':' is the culture's time separator, so the time part can differ between
    /// locales.
    /// </summary>
    public string LastActivatedDisplay => LastActivatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Number of seats in use for this product. Seeded by the ctor and rewritten from the seat list
    /// on every refresh.
    /// </summary>
    [ObservableProperty]
    private int _seatsInUse;

    [ObservableProperty]
    private bool _isSeatsExpanded;

    [ObservableProperty]
    private bool _isSeatsLoading;

    [ObservableProperty]
    private string? _seatsStatusMessage;

    /// <summary>Fires from <see cref="RemoveCommand"/> and after a successful deactivation.</summary>
    public event EventHandler? RemoveRequested;

    public event EventHandler<ConfirmReleaseEventArgs>? ConfirmReleaseRequested;
    public event EventHandler<SeatPoolDriftEventArgs>? DriftDetected;
    public event EventHandler<SeatNodeGoneEventArgs>? NodeAlreadyGone;
    public event EventHandler<SeatPoolErrorEventArgs>? SeatPoolError;

    /// <summary>Fires before <see cref="DeactivateCommand"/> talks to the server; the handler sets <c>Confirmed</c> to proceed.</summary>
    public event EventHandler<ConfirmDeactivateEventArgs>? ConfirmDeactivateRequested;

    /// <summary>Fires when the deactivation completes (success or failure) with the outcome message.</summary>
    public event EventHandler<DeactivateResultEventArgs>? DeactivateCompleted;

    partial void OnIsSeatsExpandedChanged(bool value)
    {
        // Only the first expand loads, until a collapse clears _seatsLoaded. The load is not
        // awaited and completes after this handler returns.
        if (value && !_seatsLoaded && _mutator is not null)
        {
            _ = LoadSeatsAsync(CancellationToken.None);
            return;
        }

        // Detaching also clears _seatsLoaded, so the next expand re-reads the file.
        if (!value)
        {
            DetachWatcher();
        }
    }

    [RelayCommand]
    private void OpenInExplorer()
    {
        // Explorer is only started for a path that exists on disk.
        if (string.IsNullOrWhiteSpace(XmlPath) || !File.Exists(XmlPath))
        {
            return;
        }

        try
        {
            // Quoted so a path containing spaces reaches /select as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{XmlPath}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // Best-effort. The row stays put either way.
        }
    }

    [RelayCommand]
    private void Remove() => RemoveRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Window during which watcher events are suppressed after our own write to the seat-pool file,
    /// so our own release doesn't come back as an external change.
    /// </summary>
    private static readonly TimeSpan WatcherSuppressionWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Deactivate the network license on the server (then on success remove the row).
    /// </summary>
    [RelayCommand]
    private async Task DeactivateAsync()
    {
        if (_deactivator is null || _productRegistry is null)
        {
            return;
        }

        // The null test also covers the nullable out value, which the compiler cannot tie to the
        // bool result.
        if (!TryResolveDescriptor(out ProductDescriptor? descriptor) || descriptor is null)
        {
            DeactivateCompleted?.Invoke(
                this,
                new DeactivateResultEventArgs(
                    false,
                    "This row's product could not be resolved, so it cannot be deactivated on the server. " +
                    "Use Remove to drop it from the list, or delete the seat-pool file manually."));
            return;
        }

        // Confirmation is only asked once the product has resolved, so the user never confirms an
        // action that cannot run.
        var confirm = new ConfirmDeactivateEventArgs(ProductName, XmlPath);
        ConfirmDeactivateRequested?.Invoke(this, confirm);
        if (!confirm.Confirmed)
        {
            return;
        }

        OnPremiseDeactivationOutcome outcome;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where the row's events
            // and its removal from the list must run.
            outcome = await _deactivator.DeactivateAsync(
                descriptor,
                MajorVersion,
                MinorVersion,
                XmlPath,
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Deactivation threw for {Path}.", XmlPath);
            DeactivateCompleted?.Invoke(
                this,
                new DeactivateResultEventArgs(false, $"Deactivation failed: {ex.Message}"));
            return;
        }

        // RemoveRequested fires before DeactivateCompleted, so the row may already be out of the
        // list when the result message is raised.
        if (outcome.Success)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
        }

        // The fallback texts are used only when the outcome carries no message of its own.
        DeactivateCompleted?.Invoke(this, new DeactivateResultEventArgs(outcome.Success, outcome.Message ?? (outcome.Success ? "The license was deactivated." : "The license could not be deactivated.")));
    }

    /// <summary>
    /// Resolves the row's registry product: by <c>ProductId</c> when the row has one, otherwise from
    /// a seat-pool file named <c>&lt;ProductKeyPrefix&gt;Floating.xml</c>.
    /// </summary>
    private bool TryResolveDescriptor(out ProductDescriptor? descriptor)
    {
        descriptor = null;
        if (_productRegistry is null)
        {
            return false;
        }

        // ProductId 0 (imported rows), or an id missing from the registry, falls through to
        // matching on the file name.
        if (_entry.ProductId > 0 && _productRegistry.TryGetByProductId(_entry.ProductId, out ProductDescriptor? byId))
        {
            descriptor = byId;
            return true;
        }

        const string FloatingSuffix = "Floating";
        string fileName = Path.GetFileNameWithoutExtension(XmlPath);
        // For example, "ABCFloating.xml" gives the prefix "ABC" and "abcfloating.xml" gives "abc".
        // A file named just "Floating.xml" fails the length check.
        if (fileName.EndsWith(FloatingSuffix, StringComparison.OrdinalIgnoreCase) && fileName.Length > FloatingSuffix.Length)
        {
            string prefix = fileName.Substring(0, fileName.Length - FloatingSuffix.Length);
            if (!string.IsNullOrWhiteSpace(prefix) && _productRegistry.TryGetByProductKeyPrefix(prefix, out ProductDescriptor? byPrefix))
            {
                descriptor = byPrefix;
                return true;
            }
        }

        return false;
    }

    [RelayCommand]
    private void CopyPath()
    {
        if (string.IsNullOrWhiteSpace(XmlPath))
        {
            return;
        }

        try
        {
            // Runs on the UI thread through the command, as the WPF clipboard requires.
            System.Windows.Clipboard.SetText(XmlPath);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Clipboard could be locked by another process — non-fatal.
        }
    }

    [RelayCommand]
    private async Task LoadSeatsAsync(CancellationToken ct)
    {
        if (_mutator is null || _seatsLoaded)
        {
            return;
        }

        // A failed read still counts as loaded below and attaches the watcher, so a later change
        // to the file triggers a fresh read.
        await RefreshSeatsAsync(ct).ConfigureAwait(true);
        // Collapsed or disposed during the read: no watcher is attached, so nothing outlives the
        // row.
        if (_disposed || !IsSeatsExpanded)
        {
            return; // Torn down while reading; the next expand loads again.
        }

        _seatsLoaded = true;
        AttachWatcher();
    }

    [RelayCommand]
    private async Task RefreshSeatsAsync(CancellationToken ct)
    {
        if (_mutator is null)
        {
            return;
        }

        // The flag is cleared in finally, so a throwing or cancelled read does not leave it set.
        IsSeatsLoading = true;
        SeatsStatusMessage = null;
        try
        {
            SeatPoolReadResult result = await _mutator.ReadSnapshotAsync(XmlPath, ct).ConfigureAwait(true);
            if (!result.Success || result.Snapshot is null)
            {
                // With the hash cleared, a release right after a failed read falls back to the
                // seat's own snapshot hash.
                Seats.Clear();
                SeatsStatusMessage = result.ErrorMessage ?? "Could not read the seat-pool file.";
                _currentSnapshotHash = null;
                _currentActivationKey = null;
                return;
            }

            _currentSnapshotHash = result.Snapshot.ContentHash;
            _currentActivationKey = result.Snapshot.Document.ActivationKey;
            PopulateSeats(result.Snapshot);
            // Only a successful read rewrites SeatsInUse. On failure the list is emptied but the
            // count keeps its last value.
            SeatsInUse = Seats.Count;
        }
        finally
        {
            IsSeatsLoading = false;
        }
    }

    /// <summary>
    /// Called by the view when the Expander collapses — releases the
    /// <see cref="FileSystemWatcher"/> so we don't keep tracking a row the user is no longer
    /// looking at. The next expand reattaches via <see cref="LoadSeatsAsync"/>.
    /// </summary>
    public void OnExpanderCollapsed() => DetachWatcher();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before detaching so that a load still in flight sees it and does not attach a new
        // watcher.
        _disposed = true;
        DetachWatcher();
    }

    private void AttachWatcher()
    {
        if (_watcherFactory is null || _watcher is not null)
        {
            return;
        }

        try
        {
            // If Start throws after the subscription, the catch disposes this watcher and the next
            // attach creates a fresh one.
            _watcher = _watcherFactory();
            _watcher.Changed += OnSeatPoolFileChanged;
            _watcher.Start(XmlPath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to attach seat-pool watcher for {Path}.", XmlPath);
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    private void DetachWatcher()
    {
        if (_watcher is null)
        {
            return;
        }

        try
        {
            // Unsubscribe first so no change event reaches the row while the watcher stops.
            _watcher.Changed -= OnSeatPoolFileChanged;
            _watcher.Stop();
            _watcher.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Best-effort watcher teardown failed for {Path}.", XmlPath);
        }
        finally
        {
            // In finally so that a failing Stop or Dispose still leaves the row able to attach a
            // new watcher.
            _watcher = null;
            _seatsLoaded = false; // Next expand re-reads the seat pool.
        }
    }

    private void OnSeatPoolFileChanged(object? sender, SeatPoolFileChangedEventArgs e)
    {
        // Re-enter on the dispatcher because the watcher fires on a background thread.
        // Best-effort: a missed dispatcher hop just waits for the next event to refresh.
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await RefreshSeatsAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Live-refresh failed for {Path}.", XmlPath);
            }
        });
    }

    private void PopulateSeats(SeatPoolSnapshot snapshot)
    {
        // Cleared first, so a document with no Nodes leaves an empty list.
        Seats.Clear();
        if (snapshot.Document.Nodes is null)
        {
            return;
        }

        string localId = ResolveLocalComputerId();
        foreach (QlmFloatingLicensesNode node in snapshot.Document.Nodes)
        {
            // An empty local id marks no seat as this machine. Names are compared
            // case-insensitively.
            bool isSelf = !string.IsNullOrEmpty(localId) &&
                          string.Equals(node.Name, localId, StringComparison.OrdinalIgnoreCase);
            // Each seat keeps the hash of the snapshot it came from, used when the row has no
            // current hash.
            Seats.Add(new SeatViewModel(node, snapshot.ContentHash, isSelf, OnSeatReleaseRequestedAsync));
        }
    }

    private string ResolveLocalComputerId()
    {
        if (_cachedLocalComputerId is not null)
        {
            return _cachedLocalComputerId;
        }

        try
        {
            _cachedLocalComputerId = _computerIdProvider?.GetComputerId() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to resolve local computer id; self-seat detection disabled.");
            _cachedLocalComputerId = string.Empty;
        }

        return _cachedLocalComputerId;
    }

    private async Task OnSeatReleaseRequestedAsync(SeatViewModel seat)
    {
        if (_mutator is null)
        {
            return;
        }

        var confirm = new ConfirmReleaseEventArgs(seat.ComputerId, seat.IsCurrentMachine);
        ConfirmReleaseRequested?.Invoke(this, confirm);
        if (!confirm.Confirmed)
        {
            return;
        }

        // Prefer the latest read's hash. The seat's own hash is used only after a failed read has
        // cleared it.
        string? expectedHash = _currentSnapshotHash ?? seat.SourceContentHash;
        SeatPoolMutationResult result;
        // Suppression keeps this write from coming back as an external change. With no watcher the
        // using gets null, which C# allows, and nothing is suppressed.
        using (_watcher?.SuppressForWrite(WatcherSuppressionWindow))
        {
            result = await _mutator.RemoveNodeAsync(XmlPath, seat.ComputerId, expectedHash, CancellationToken.None).ConfigureAwait(true);
        }

        if (result.Success)
        {
            // Removed locally first so the count and telemetry reflect the release; the re-read
            // then rebuilds the list. For example, 3 seats become 2, and 2 is sent as seats
            // remaining.
            Seats.Remove(seat);
            SeatsInUse = Seats.Count;
            EmitSeatReleased(seat, _currentActivationKey, Seats.Count);
            await RefreshSeatsAsync(CancellationToken.None).ConfigureAwait(true);
            return;
        }

        switch (result.Reason)
        {
            // The file changed since it was read. It is re-read before the event so the handler
            // sees the current list.
            case MutationFailureReason.ContentHashMismatch:
                await RefreshSeatsAsync(CancellationToken.None).ConfigureAwait(true);
                DriftDetected?.Invoke(this, new SeatPoolDriftEventArgs(seat.ComputerId));
                break;
            case MutationFailureReason.NodeNotFound:
                await RefreshSeatsAsync(CancellationToken.None).ConfigureAwait(true);
                NodeAlreadyGone?.Invoke(this, new SeatNodeGoneEventArgs(seat.ComputerId));
                break;
            // Other failures leave the list as it was, with no re-read.
            default:
                SeatPoolError?.Invoke(this, new SeatPoolErrorEventArgs(result.ErrorMessage ?? "Could not release the seat."));
                break;
        }
    }

    private void EmitSeatReleased(SeatViewModel seat, string? activationKey, int seatsRemaining)
    {
        if (_analytics is null)
        {
            return;
        }

        if (_entry.ProductId == 0)
        {
            // Imported rows carry ProductId=0 because they have no registry product.
            // Skipping emission keeps telemetry grouped against valid products.
            _logger?.LogInformation(
                "Skipped seat-release telemetry for {Path}: imported row has no resolvable ProductId.",
                XmlPath);
            return;
        }

        if (string.IsNullOrWhiteSpace(activationKey))
        {
            _logger?.LogInformation(
                "Skipped seat-release telemetry for {Path}: pool document carries no activation key.",
                XmlPath);
            return;
        }

        // Fire-and-forget; the UI does not wait for telemetry.
        _ = _analytics.EmitReleaseAsync(
            new ReleaseEvent(
                activationKey,
                seat.ComputerId,
                _entry.ProductId,
                DateTimeOffset.UtcNow,
                ResolveClientVersion(),
                seat.IsCurrentMachine,
                seatsRemaining),
            CancellationToken.None);
    }

    /// <summary>
    /// Version of the executing assembly, or <c>"0.0.0"</c> if it cannot be read.
    /// </summary>
    private static string ResolveClientVersion()
    {
        try
        {
            // A null assembly version also falls back to "0.0.0".
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }
        catch (Exception)
        {
            return "0.0.0";
        }
    }
}

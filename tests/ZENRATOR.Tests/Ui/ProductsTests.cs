/*
 * Exercises the Products tab and its per-pool row view models against an NlmHost whose file picker
 * returns a settable path. The host's seat-pool watcher factory counts each watcher it creates.
 * Tests cover adding, removing and purging history entries, importing legacy settings, and
 * focusing a pool by path or key. They also cover the seat list: loading it, marking this machine,
 * releasing a seat, detecting a file changed underneath, and a deactivation the licence server
 * refuses.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Tests.Core;

namespace ZENRATOR.Tests.Ui;

public sealed class ProductsTests : IDisposable
{
    private readonly PickedFile _picker = new();
    private readonly NlmHost _host;

    private int _watchersAttached;

    /// <summary>
    /// The before hook overrides registrations ahead of container build. The counter lets a test
    /// prove that no watcher was ever attached.
    /// </summary>
    public ProductsTests() => _host = new NlmHost(before: s => s
        .AddSingleton<IFilePickerService>(_picker)
        .AddSingleton<Func<ISeatPoolFileWatcher>>(() => { _watchersAttached++; return new SeatPoolFileWatcher(); }));

    public void Dispose() => _host.Dispose();

    private NetworkProductRowViewModel Row(string? content = null)
    {
        // Replacing PC-A with the local computer ID makes the first seat in the sample pool belong
        // to this machine.
        var localId = _host.Get<IComputerIdProvider>().GetComputerId();
        var pool = _host.File("CivilSiteDesignFloating.xml", content ?? CoreTests.PoolXml.Replace("PC-A", localId));
        // History is written before the tab is resolved, so the tab loads exactly this one entry
        // as its only row.
        _host.Get<IActivationHistoryStore>().Add(new ActivationHistoryEntry(pool, 2, "Civil Site Design", 27, 1, DateTimeOffset.Now));
        return Assert.Single(_host.Get<ProductsTabViewModel>().Rows);
    }

    [Fact]
    public void Adding_an_existing_file_shows_its_seats_and_inferred_name_and_remove_forgets_it()
    {
        var tab = _host.Get<ProductsTabViewModel>();
        Assert.True(tab.IsEmpty);
        // The picker supplies only a path, so the product name "Stringer Topo" must be inferred
        // from the file name.
        _picker.Path = _host.File("StringerTopoFloating.xml", CoreTests.PoolXml);

        tab.AddExistingFileCommand.Execute(null);

        var row = Assert.Single(tab.Rows);
        Assert.Equal(("Stringer Topo", 2, "V27"), (row.ProductName, row.SeatsInUse, row.VersionDisplay));
        Assert.Null(tab.StatusMessage);
        row.RemoveCommand.Execute(null);
        Assert.Empty(tab.Rows);
        // Remove drops the history entry as well as the visible row.
        Assert.Empty(_host.Get<IActivationHistoryStore>().GetAll());
    }

    [Fact]
    public void Entry_whose_file_is_gone_is_purged()
    {
        var history = _host.Get<IActivationHistoryStore>();
        // The tab purges an entry whose file does not exist while loading, then shows the
        // empty-state message.
        history.Add(new ActivationHistoryEntry(Path.Combine(_host.Root, "Gone.xml"), 2, "Civil Site Design", 27, 0, DateTimeOffset.Now));

        var tab = _host.Get<ProductsTabViewModel>();

        Assert.Empty(tab.Rows);
        Assert.Empty(history.GetAll());
        Assert.StartsWith("No activated XMLs yet.", tab.StatusMessage);
    }

    [Fact]
    public void Rescan_imports_legacy_network_settings()
    {
        var pool = _host.File("pool.xml", CoreTests.PoolXml);
        // The legacy settings are looked up in a ZENRATOR folder under the current directory,
        // which is why the directory is switched here and restored in finally.
        Directory.CreateDirectory(Path.Combine(_host.Root, "ZENRATOR"));
        _host.File(Path.Combine("ZENRATOR", "NetworkSettings.xml"), $"<Settings><value Product=\"3\">{pool}</value></Settings>");
        var tab = _host.Get<ProductsTabViewModel>();
        var previous = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = _host.Root;
            tab.RescanLegacyCommand.Execute(null);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }

        Assert.Equal("Re-scan imported 1 existing licence from the legacy Network License Manager.", tab.StatusMessage);
        Assert.Equal("Stringer ASPEC", Assert.Single(tab.Rows).ProductName);
    }

    [Fact]
    public void Focus_finds_a_pool_by_path_importing_it_and_by_key()
    {
        var tab = _host.Get<ProductsTabViewModel>();
        var pool = _host.File("SiteLevellerFloating.xml", CoreTests.PoolXml);

        // Focusing by path imports a pool that is not yet tracked and expands its seats.
        Assert.True(tab.TryFocusSeatPool(pool, null));
        var row = Assert.Single(tab.Rows);
        Assert.True(row.IsSeatsExpanded);
        row.IsSeatsExpanded = false;

        // Focusing by the pool's activation key finds the same row and expands it again, while an
        // unmatched key returns false.
        Assert.True(tab.TryFocusSeatPool(null, "aaaaa-bbbbb-ccccc-ddddd-eeeee-f"));
        Assert.True(tab.Rows[0].IsSeatsExpanded);
        tab.Rows[0].Dispose();
        Assert.False(tab.TryFocusSeatPool(null, "OTHER-KEY"));
    }

    [Fact]
    public async Task Expanding_lists_the_seats_marking_this_machine_and_release_removes_the_node()
    {
        var row = Row();
        row.ConfirmReleaseRequested += (_, e) => e.Confirmed = true;

        row.IsSeatsExpanded = true;
        // Seats load asynchronously after expansion, so the test polls until both appear.
        await NlmHost.Until(() => row.Seats.Count == 2);
        Assert.Equal(new[] { true, false }, row.Seats.Select(s => s.IsCurrentMachine));
        await Task.Delay(100); // let the load attach its watcher, then collapse to release it
        row.IsSeatsExpanded = false;

        // Releasing the second seat (PC-B) rewrites the file, drops the seat count to 1 and logs
        // one ANALYTICS row describing the release.
        await row.Seats[1].ReleaseCommand.ExecuteAsync(null);

        Assert.Single(row.Seats);
        Assert.Equal(1, row.SeatsInUse);
        Assert.DoesNotContain("PC-B", File.ReadAllText(row.XmlPath));
        var release = Assert.Single(_host.Log.Rows, r => r.EventName == "ANALYTICS");
        Assert.Contains("is_current_machine=false", release.Message);
        Assert.Contains("seats_remaining=1", release.Message);
    }

    [Fact]
    public async Task Collapsing_before_the_seats_are_read_leaves_no_watcher_attached()
    {
        var row = Row();

        row.IsSeatsExpanded = true;
        // Collapsing straight after expanding means the load finishes with the row closed, and it
        // must not attach a watcher then.
        row.IsSeatsExpanded = false;
        await NlmHost.Until(() => row.Seats.Count == 2);
        await Task.Delay(100);

        Assert.Equal(0, _watchersAttached);
    }

    [Fact]
    public async Task A_file_changed_behind_the_row_reports_drift_and_keeps_the_node()
    {
        var row = Row();
        var drift = 0;
        row.ConfirmReleaseRequested += (_, e) => e.Confirmed = true;
        row.DriftDetected += (_, _) => drift++;
        await row.RefreshSeatsCommand.ExecuteAsync(null);

        // The appended newline changes the file after the refresh read it. The release must then
        // report drift once and leave both seats and the PC-B node in place.
        File.AppendAllText(row.XmlPath, "\n");
        await row.Seats[1].ReleaseCommand.ExecuteAsync(null);

        Assert.Equal(1, drift);
        Assert.Contains("PC-B", File.ReadAllText(row.XmlPath));
        Assert.Equal(2, row.Seats.Count);
    }

    [Fact]
    public async Task Deactivation_refused_by_the_server_keeps_the_row_and_the_file()
    {
        var row = Row();
        var removed = false;
        DeactivateResultEventArgs? result = null;
        row.ConfirmDeactivateRequested += (_, e) => e.Confirmed = true;
        row.RemoveRequested += (_, _) => removed = true;
        row.DeactivateCompleted += (_, e) => result = e;

        // The host's licence server refuses this deactivation. The row and file must stay, and
        // exactly one request must reach the v27 deactivate path.
        await row.DeactivateCommand.ExecuteAsync(null);

        Assert.False(result!.Success);
        Assert.Equal(LoopbackServer.RefusalMessage, result.Message);
        Assert.False(removed);
        Assert.True(File.Exists(row.XmlPath));
        Assert.Equal("/v27/public/seat/deactivate", Assert.Single(_host.LicenceServer.Requests).Path);
    }

    /// <summary>
    /// Returns the same settable path for every picker call, and null until a test sets it.
    /// </summary>
    private sealed class PickedFile : IFilePickerService
    {
        public string? Path { get; set; }

        public string? PickSeatPoolSavePath(string suggestedFileName) => Path;

        public string? PickSeatPoolSaveFolder(string? initialFolder) => Path;

        public string? PickSeatPoolOpenPath() => Path;
    }
}

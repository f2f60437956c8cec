/*
 * Exercises the licence-manager core through its DI registration against a loopback server that
 * refuses every request. Validation, activation, deactivation and headless reactivation must pass
 * the refusal message on and leave pool files as they were. The seat-pool mutator, file watcher,
 * product registry, link resolver and analytics client are checked on local data. Each test gets a
 * fresh temporary data folder, set as the process-wide root in the constructor and deleted in
 * Dispose, together with a fresh server and container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENRATOR.Analytics.Client;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.Core.Web;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.Tests.Ui;

namespace ZENRATOR.Tests.Core;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// A pool file with two nodes. Its activation key is what deactivation sends, which is why the
    /// deactivation test finds that exact dashed key in the request body.
    /// </summary>
    internal const string PoolXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <QlmFloatingLicenses>
          <ActivationKey>AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F</ActivationKey>
          <ComputerKey>CK-1</ComputerKey>
          <MajorVersion>27</MajorVersion>
          <MinorVersion>1</MinorVersion>
          <Nodes>
            <Node Name="PC-A" ActivationDate="2026-01-01" Offline="False" />
            <Node Name="PC-B" ActivationDate="2026-01-02" Offline="True" />
          </Nodes>
        </QlmFloatingLicenses>
        """;

    private readonly LoopbackServer _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("zenrator-nlm-").FullName;
    private readonly CapturingLoggerProvider _log = new();
    private readonly ServiceProvider _provider;

    public CoreTests()
    {
        // Set before the container is built so services resolve files under this test's folder.
        // The root is process-wide, so tests must not overlap.
        NwProgramDataPaths.Root = _root;
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(_log));
        // Points the licence client at the loopback server, so every licence call lands in
        // _server.Requests and is answered with 403.
        services.AddNetworkLicenseActivator(o => o.QlmPublicBaseAddress = _server.BaseAddress.ToString());
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// Writes a pool file into the temporary root and returns its path. The defaults give the valid
    /// two-node pool above.
    /// </summary>
    private string Pool(string name = "CivilSiteDesignFloating.xml", string content = PoolXml)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static ProductDescriptor CivilSiteDesign => new(2, "Civil Site Design", "CivilSiteDesign");

    [Fact]
    public async Task Validation_is_invalid_with_the_servers_message()
    {
        // The key is passed without dashes. The test expects a single request to the license info
        // route, the error text taken from the refusal's message field, and the raw body kept as
        // detail.
        var result = await Get<IActivationKeyValidator>().ValidateAsync("AAAAABBBBBCCCCCDDDDDEEEEEF", default);

        Assert.False(result.IsValid);
        Assert.Equal(LoopbackServer.RefusalMessage, result.ErrorMessage);
        Assert.Contains("LICENSE_REFUSED", result.RawDetail);
        Assert.Equal("/v27/public/license/info", Assert.Single(_server.Requests).Path);
    }

    [Fact]
    public async Task Activation_fails_with_the_servers_message_and_writes_no_file()
    {
        var path = Path.Combine(_root, "out", "CivilSiteDesignFloating.xml");

        // The output folder does not exist yet. After the refusal the file must still be absent,
        // so nothing is written unless the server accepts.
        var result = await Get<IActivationService>().ActivateAsync(
            new ActivationRequest(CivilSiteDesign, "AAAAABBBBBCCCCCDDDDDEEEEEF", path, 27, null, null), default);

        Assert.False(result.Success);
        Assert.Equal(LoopbackServer.RefusalMessage, result.Error);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Deactivation_fails_and_keeps_the_file()
    {
        var path = Pool();

        var outcome = await Get<IOnPremiseDeactivator>().DeactivateAsync(CivilSiteDesign, 27, 1, path, default);

        Assert.False(outcome.Success);
        Assert.Equal(LoopbackServer.RefusalMessage, outcome.Message);
        Assert.True(File.Exists(path));
        var request = Assert.Single(_server.Requests);
        Assert.Equal("/v27/public/seat/deactivate", request.Path);
        Assert.Contains("\"activationKey\":\"AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F\"", request.Body);
    }

    [Fact]
    public async Task Headless_reactivation_returns_1_when_refused_or_unknown()
    {
        var runner = Get<IHeadlessReactivateRunner>();

        // A known product name causes one refused request and returns 1. An unknown name also
        // returns 1, but the request count stays at one, so it fails before reaching the server.
        Assert.Equal(1, await runner.RunAsync("Civil Site Design", 27, "AAAAABBBBBCCCCCDDDDDEEEEEF", Pool(), default));
        Assert.Single(_server.Requests);
        Assert.Equal(1, await runner.RunAsync("Unknown Product", 27, "AAAAABBBBBCCCCCDDDDDEEEEEF", Pool(), default));
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task Seat_pool_reads_and_removes_a_node_only_from_the_file_it_read()
    {
        var mutator = Get<ISeatPoolMutator>();
        // A Vendor element is inserted before Nodes to show that removing a node keeps unrelated
        // XML in the file.
        var path = Pool(content: PoolXml.Replace("<Nodes>", "<Vendor Site=\"HQ\" /><Nodes>"));

        var read = await mutator.ReadSnapshotAsync(path, default);
        Assert.True(read.Success);
        Assert.Equal(new[] { "PC-A", "PC-B" }, read.Snapshot!.Document.Nodes!.Select(n => n.Name));

        // 'pc-a' removes PC-A, so names match regardless of case. The hash from the snapshot just
        // read must match the file's current content.
        var removed = await mutator.RemoveNodeAsync(path, "pc-a", read.Snapshot.ContentHash, default);
        Assert.True(removed.Success);
        var after = await mutator.ReadSnapshotAsync(path, default);
        Assert.Equal(new[] { "PC-B" }, after.Snapshot!.Document.Nodes!.Select(n => n.Name));
        Assert.Equal("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F", after.Snapshot.Document.ActivationKey);
        Assert.Contains("<Vendor Site=\"HQ\" />", File.ReadAllText(path));

        // After the removal the first snapshot's hash is stale, so writing with it fails as
        // ContentHashMismatch even though PC-B exists. With the current hash, removing the already
        // removed PC-A gives NodeNotFound.
        var stale = await mutator.RemoveNodeAsync(path, "PC-B", read.Snapshot.ContentHash, default);
        Assert.Equal(MutationFailureReason.ContentHashMismatch, stale.Reason);
        var gone = await mutator.RemoveNodeAsync(path, "PC-A", after.Snapshot.ContentHash, default);
        Assert.Equal(MutationFailureReason.NodeNotFound, gone.Reason);

        var broken = Pool("Broken.xml", "not xml");
        Assert.False((await mutator.ReadSnapshotAsync(broken, default)).Success);
        // An unparseable file fails both the read and the removal, the latter as IoError even with
        // a null hash.
        Assert.Equal(MutationFailureReason.IoError, (await mutator.RemoveNodeAsync(broken, "PC-A", null, default)).Reason);
    }

    [Fact]
    public async Task Watcher_reports_changes_by_others_but_not_an_own_write_inside_the_window()
    {
        var path = Pool();
        using var watcher = Get<Func<ISeatPoolFileWatcher>>()();
        var changes = 0;
        watcher.Changed += (_, _) => Interlocked.Increment(ref changes);
        watcher.Start(path);

        // A write inside the two-second suppression window must raise no Changed event. The next
        // write comes about 2.5 seconds after the window opened, so it falls outside it and must
        // be reported within about five seconds (50 polls of 100 ms).
        using (watcher.SuppressForWrite(TimeSpan.FromSeconds(2)))
        {
            File.AppendAllText(path, " ");
        }

        await Task.Delay(1000);
        Assert.Equal(0, changes);

        await Task.Delay(1500);
        File.AppendAllText(path, " ");
        for (var i = 0; i < 50 && Volatile.Read(ref changes) == 0; i++)
        {
            await Task.Delay(100);
        }

        Assert.True(changes > 0);
    }

    [Fact]
    public void Registry_finds_products_by_id_prefix_and_name()
    {
        var registry = Get<IProductRegistry>();

        // Products are found by numeric id, by key prefix (given here in lower case) and by full
        // name. Id 3 is unknown, and the partial name "Civil" does not match.
        Assert.True(registry.TryGetByProductId(4, out var topo));
        Assert.Equal("Stringer Topo", topo.ProductName);
        Assert.True(registry.TryGetByProductKeyPrefix("corridorez", out var corridor));
        Assert.Equal(5, corridor.ProductID);
        Assert.True(registry.TryGetByName("Site Leveller", out var leveller));
        Assert.Equal(6, leveller.ProductID);
        Assert.False(registry.TryGetByProductId(3, out _));
        Assert.False(registry.TryGetByName("Civil", out _));
    }

    [Fact]
    public async Task Links_resolve_known_keys_only()
    {
        var links = Get<IExternalLinkResolver>();

        Assert.StartsWith("https://", await links.ResolveAsync("INSTALLATION_GUIDE_V27", default));
        Assert.Null(await links.ResolveAsync("NO_SUCH_LINK", default));
    }

    [Fact]
    public async Task Release_event_reaches_the_log_and_the_submission_buffer_with_hashed_identity()
    {
        // Uses a full NlmHost so the analytics client has its log and submission buffer. The
        // release must appear once as an ANALYTICS log row and once in the buffer, with product id
        // and seats remaining, without the raw key or machine name, and with no licence server
        // request.
        using var host = new NlmHost();
        await host.Get<IAnalyticsClient>().EmitReleaseAsync(
            new ReleaseEvent("KEY", "PC-A", 2, DateTimeOffset.UnixEpoch, "1.0", true, 1), default);

        var row = Assert.Single(host.Log.Rows, r => r.EventName == "ANALYTICS");
        Assert.Equal(LogLevel.Information, row.Level);
        var message = Assert.Single(
            SettingsAndLoggingTests.Buffered(host).Select(r => r.GetProperty("message").GetString()!),
            m => m.StartsWith("ANALYTICS | ", StringComparison.Ordinal));
        Assert.Contains("event=seat_released", message);
        Assert.Contains("product_id=2", message);
        Assert.Contains("seats_remaining=1", message);
        Assert.DoesNotContain("=PC-A", message);
        Assert.DoesNotContain("=KEY", message);
        Assert.Empty(host.LicenceServer.Requests);
    }

    [Fact]
    public async Task Without_an_address_option_or_setting_the_legacy_address_alias_is_used()
    {
        // With no address in options, the legacy environment variable supplies the base address.
        // It is cleared in finally so later tests start without it, and the single recorded
        // request shows the alias was used.
        Environment.SetEnvironmentVariable("ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL", _server.BaseAddress.ToString());
        try
        {
            using var provider = new ServiceCollection().AddNetworkLicenseActivator(_ => { }).BuildServiceProvider();
            await provider.GetRequiredService<IActivationKeyValidator>().ValidateAsync("AAAAABBBBBCCCCCDDDDDEEEEEF", default);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL", null);
        }

        Assert.Single(_server.Requests);
    }
}

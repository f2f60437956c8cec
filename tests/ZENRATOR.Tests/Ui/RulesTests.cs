/*
 * Checks rules behind the licence manager UI. Activation history keeps one entry per path
 * regardless of case and survives a reload from disk. The legacy NetworkSettings.xml migration
 * maps product ordinals, skips an unknown ordinal and a missing file, and runs once behind a
 * marker file. The file also covers the pure log-level, exit-code and auto-close rules.
 */
using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.Ui;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.Tests.Core;

namespace ZENRATOR.Tests.Ui;

public sealed class RulesTests
{
    [Fact]
    public void Activation_history_keeps_one_row_per_path_and_persists()
    {
        using var host = new NlmHost();
        var store = host.Get<IActivationHistoryStore>();
        var path = Path.Combine(host.Root, "Pool.xml");

        store.Add(new ActivationHistoryEntry(path, 2, "Civil Site Design", 27, 0, DateTimeOffset.UnixEpoch));
        // The upper-case path replaces the first entry, so paths compare ignoring case, and the
        // later major version 28 is the one kept.
        store.Add(new ActivationHistoryEntry(path.ToUpperInvariant(), 2, "Civil Site Design", 28, 0, DateTimeOffset.UnixEpoch));
        store.Add(new ActivationHistoryEntry(path + ".2", 4, "Stringer Topo", 27, 0, DateTimeOffset.UnixEpoch));
        store.Remove(path + ".2");

        // A new store over the same file still sees the single surviving entry, so Add and Remove
        // are persisted.
        var reloaded = new ActivationHistoryStore(NwProgramDataPaths.ActivatedFilesPath, host.Get<ILogger<ActivationHistoryStore>>());
        Assert.Equal(28, Assert.Single(reloaded.GetAll()).MajorVersion);
    }

    [Fact]
    public void Legacy_migration_maps_ordinals_and_runs_once()
    {
        using var host = new NlmHost();
        Directory.CreateDirectory(Path.Combine(host.Root, "ZENRATOR"));
        var pools = Enumerable.Range(0, 6).Select(i => host.File($"pool{i}.xml", CoreTests.PoolXml)).ToArray();
        // The first five pools get ordinals 0 to 4 and the sixth gets 9. The trailing entry uses
        // ordinal 0 but points at a file that does not exist.
        var settings = string.Concat(pools.Select((p, i) => $"<value Product=\"{(i == 5 ? 9 : i)}\">{p}</value>"));
        host.File(Path.Combine("ZENRATOR", "NetworkSettings.xml"), $"<Settings>{settings}<value Product=\"0\">{Path.Combine(host.Root, "missing.xml")}</value></Settings>");
        var migration = host.Get<ILegacyProductsMigration>();
        var history = host.Get<IActivationHistoryStore>();
        var previous = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = host.Root;
            migration.Run();
            // Ordinals 0 to 4 map to product IDs 2, 4, 5, 1 and 6. Ordinal 9 and the missing file
            // are skipped, which leaves five entries.
            Assert.Equal(new[] { 2, 4, 5, 1, 6 }, pools[..5].Select(p => history.GetAll().Single(e => e.XmlPath == p).ProductId));
            Assert.Equal(5, history.GetAll().Count);
            Assert.Equal(27, history.GetAll()[0].MajorVersion);
            Assert.True(File.Exists(NwProgramDataPaths.LegacyMigratedMarkerPath));

            foreach (var entry in history.GetAll())
            {
                history.Remove(entry.XmlPath);
            }

            // With the marker present, Run imports nothing, so the emptied history stays empty.
            // Rescan still re-imports all five and returns that count.
            migration.Run();
            Assert.Empty(history.GetAll());
            Assert.Equal(5, migration.Rescan());
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void Log_level_prefers_a_valid_environment_value_then_configuration_then_information()
    {
        // A valid environment value wins and an unknown one falls back to configuration. A numeric
        // string is not taken as a level, so with a blank configuration the result is Information.
        Assert.Equal(LogLevel.Debug, LogLevelResolver.Parse("debug", "Error"));
        Assert.Equal(LogLevel.Error, LogLevelResolver.Parse("loud", "Error"));
        Assert.Equal(LogLevel.Information, LogLevelResolver.Parse("42", " "));
    }

    [Fact]
    public void Exit_code_is_0_once_any_seat_pool_was_written()
    {
        var tracker = new ActivationExitCodeTracker();
        Assert.Equal(ActivationExitCodeTracker.NoSeatPoolExitCode, tracker.ResolveExitCode());

        tracker.OnActivationCompleted(null, new ActivationCompletedEventArgs(true, "a.xml", null));
        // A later failed activation does not undo the written seat pool from the earlier success.
        tracker.OnActivationCompleted(null, new ActivationCompletedEventArgs(false, "b.xml", "refused"));

        Assert.Equal(ActivationExitCodeTracker.SeatPoolWrittenExitCode, tracker.ResolveExitCode());
    }

    [Fact]
    public void Window_closes_itself_only_after_success_when_launched_by_the_licence_manager()
    {
        // Auto-close needs both a successful activation and the lm-launched mode.
        Assert.True(ActivationAutoClosePolicy.ShouldAutoCloseOnSuccess(true, "lm-launched"));
        Assert.False(ActivationAutoClosePolicy.ShouldAutoCloseOnSuccess(true, "standalone"));
        Assert.False(ActivationAutoClosePolicy.ShouldAutoCloseOnSuccess(false, "lm-launched"));
    }
}

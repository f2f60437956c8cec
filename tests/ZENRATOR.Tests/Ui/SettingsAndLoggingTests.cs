/*
 * Covers the settings view model, consent ribbon persistence and the log submission pipeline.
 * First contact registers an install seed once and buffers a boot record, and a restarted host
 * reuses the stored seed when it drains. Draining waits for registration and sorts batches into
 * sent or dead letters, while the submission logger keeps only listed scope keys. The last test
 * checks the file logger's pipe-delimited line format and its escaping.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Tests.Ui;

public sealed class SettingsAndLoggingTests
{
    /// <summary>
    /// Peeks up to 1000 pending records without deleting them, so reading does not change what a
    /// later drain sends.
    /// </summary>
    internal static List<JsonElement> Buffered(NlmHost host) =>
        host.Get<SubmissionBuffer>().PeekBatch(1000).Select(b => JsonDocument.Parse(b.Json).RootElement).ToList();

    [Fact]
    public async Task Settings_show_the_id_hash_ping_the_server_and_build_diagnostics()
    {
        using var host = new NlmHost();
        var settings = host.Get<SettingsViewModel>();
        var id = host.Get<IComputerIdProvider>().GetComputerId();

        // The displayed prefix must equal the hasher's prefix of the local ID, which is 10
        // lowercase hex characters.
        Assert.Equal(host.Get<IComputerIdHasher>().HashPrefix(id), settings.ComputerIdHashPrefix);
        Assert.Matches("^[0-9a-f]{10}$", settings.ComputerIdHashPrefix);
        Assert.Equal(host.LicenceServer.BaseAddress.ToString(), settings.LicenseServerUrl);

        await settings.PingServerCommand.ExecuteAsync(null);
        Assert.StartsWith("Unreachable: QLM licence library stand-in", settings.ServerStatus);
        // A failed ping leaves LastServerContact null, which the diagnostics blob renders as
        // "never".
        Assert.Null(settings.LastServerContact);

        var blob = settings.BuildDiagnosticsBlob();
        Assert.Contains($"Computer ID hash prefix: {settings.ComputerIdHashPrefix}", blob);
        Assert.Contains($"License server URL: {settings.LicenseServerUrl}", blob);
        Assert.Contains("Last server contact: never", blob);
        Assert.Contains($"Log folder: {host.Root}", blob);
    }

    [Fact]
    public void Consent_ribbon_dismissal_persists_for_its_copy_version()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        using var host = new NlmHost();
        try
        {
            // The ribbon state is stored under XDG_DATA_HOME here, so it is pointed at the host
            // root and restored afterwards.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", host.Root);
            var ribbon = host.Get<ConsentRibbonViewModel>();
            Assert.True(ribbon.IsVisible);

            ribbon.DismissCommand.Execute(null);

            // A freshly resolved ribbon stays hidden, so the dismissal was persisted. It holds
            // only for the current CopyVersion; the next version is not dismissed.
            Assert.False(host.Get<ConsentRibbonViewModel>().IsVisible);
            Assert.False(host.Get<IConsentRibbonStateStore>().IsDismissed(ConsentRibbonViewModel.CopyVersion + 1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public async Task First_contact_registers_stamps_the_marker_and_buffers_one_boot_record()
    {
        using var host = new NlmHost();
        var lifecycle = host.Get<LogSubmissionLifecycleService>();

        Assert.True(await lifecycle.TryEnsureFirstContactAsync("KEY"));
        // The second call also succeeds but sends no second registration, as the single installs
        // request shows.
        Assert.True(await lifecycle.TryEnsureFirstContactAsync("KEY"));

        Assert.True(File.Exists(NwProgramDataPaths.FirstContactMarkerPath));
        Assert.Equal("/v1/logs/installs", Assert.Single(host.Ingestion.Requests).Path);
        // Exactly one buffered record is the boot record, logged at INFO under the program's
        // product code.
        var boot = Assert.Single(Buffered(host), r => r.GetProperty("message").GetString()!.StartsWith("BOOT | ", StringComparison.Ordinal));
        Assert.Equal("INFO", boot.GetProperty("log_level").GetString());
        Assert.Equal("ZENRATORNetworkLicenseManager", boot.GetProperty("product_code").GetString());
    }

    [Fact]
    public async Task After_a_restart_the_drain_sends_the_seed_the_first_run_registered()
    {
        using var first = new NlmHost();
        Assert.True(await first.Get<LogSubmissionLifecycleService>().TryEnsureFirstContactAsync("KEY"));
        var seed = JsonDocument.Parse(Assert.Single(first.Ingestion.Requests).Body).RootElement.GetProperty("seedHex").GetString();

        // The same root lets the second host find the first host's stored seed, so it makes no new
        // registration.
        using var second = new NlmHost(root: first.Root);
        var lifecycle = second.Get<LogSubmissionLifecycleService>();
        Assert.True(await lifecycle.TryEnsureFirstContactAsync("KEY"));
        // The drain empties the buffer with one events request that carries the 40-hex seed from
        // the first run's registration.
        lifecycle.DrainOnClose(TimeSpan.FromSeconds(5));

        Assert.Empty(Buffered(second));
        var drained = Assert.Single(second.Ingestion.Requests);
        Assert.Equal("/v1/logs/events", drained.Path);
        Assert.Matches("^[0-9a-f]{40}$", seed);
        Assert.Equal(seed, drained.Headers[LogsClient.InstallSeedHeaderName]);
    }

    [Fact]
    public async Task Drain_keeps_the_buffer_until_registered_then_deletes_sent_and_dead_letters_rejected_batches()
    {
        var rejectEvents = false;
        // The events endpoint answers 400 once rejectEvents is set; every other request gets 200.
        using var host = new NlmHost(r => new Reply(r.Path.EndsWith("events") && rejectEvents ? 400 : 200));
        var lifecycle = host.Get<LogSubmissionLifecycleService>();
        var logger = host.Get<ILoggerFactory>().CreateLogger("Drain");
        logger.LogWarning("before registration");

        // Before first contact, the drain sends nothing and keeps the buffered warning.
        lifecycle.DrainOnClose(TimeSpan.FromSeconds(5));
        Assert.NotEmpty(Buffered(host));
        Assert.Empty(host.Ingestion.Requests);

        // Registering even with a null key lets the next drain send the earlier warning and clear
        // the buffer.
        await lifecycle.TryEnsureFirstContactAsync(null);
        lifecycle.DrainOnClose(TimeSpan.FromSeconds(5));
        Assert.Empty(Buffered(host));
        Assert.Contains(host.Ingestion.Requests, r => r.Path == "/v1/logs/events" && r.Body.Contains("before registration"));

        rejectEvents = true;
        logger.LogWarning("rejected");
        // A 400 reply dead-letters the batch, which empties the buffer and leaves one file in the
        // dead folder.
        lifecycle.DrainOnClose(TimeSpan.FromSeconds(5));
        Assert.Empty(Buffered(host));
        Assert.Single(Directory.GetFiles(Path.Combine(NwProgramDataPaths.LogBufferDirectory, "dead")));
    }

    [Fact]
    public void Submission_rows_keep_only_whitelisted_scope_keys_and_carry_their_own_level()
    {
        using var host = new NlmHost();
        var logger = host.Get<ILoggerFactory>().CreateLogger("ZENRATOR.Test");

        // Only SessionId and launch_mode should reach the submitted context; the secret key must
        // be dropped.
        using (logger.BeginScope(new Dictionary<string, object?> { ["SessionId"] = "s-1", ["launch_mode"] = "standalone", ["secret"] = "x" }))
        {
            // Debug is never buffered, and Critical is submitted with the level FATAL.
            logger.LogDebug("not submitted");
            logger.LogInformation("info");
            logger.LogWarning("warn");
            logger.LogError("error");
            logger.LogCritical("fatal");
        }

        var rows = Buffered(host);
        Assert.Equal(new[] { "INFO", "WARN", "ERROR", "FATAL" }, rows.Select(r => r.GetProperty("log_level").GetString()));
        Assert.Equal(new[] { "info", "warn", "error", "fatal" }, rows.Select(r => r.GetProperty("message").GetString()));
        var context = rows[0].GetProperty("context");
        Assert.Equal("s-1", context.GetProperty("SessionId").GetString());
        Assert.Equal("standalone", context.GetProperty("launch_mode").GetString());
        Assert.False(context.TryGetProperty("secret", out _));
    }

    [Fact]
    public void File_logger_writes_the_pipe_grammar_with_scope_and_state_pairs()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("zenrator-log-").FullName, "Logs", "nw.log");
        using var provider = new FileLogProvider(path);
        // The scope provider is set so the SessionId and launch_mode scope pairs can reach the
        // written line.
        provider.SetScopeProvider(new LoggerExternalScopeProvider());
        var logger = provider.CreateLogger("ZENRATOR.NetworkLicenseManager.Component");

        using (logger.BeginScope(new Dictionary<string, object?> { ["SessionId"] = "s-1", ["launch_mode"] = "lm launched" }))
        {
            // The message contains the field delimiter, and the Path argument contains a space and
            // a backslash, so escaping is exercised.
            logger.LogWarning(new EventId(7, "CODE"), "Pool {Path} | moved", "C:\\a b.xml");
        }

        var fields = File.ReadAllText(path).TrimEnd().Split(LogGrammar.FieldDelimiter);
        Assert.True(DateTime.TryParse(fields[0], out _));
        // After the timestamp come the level and the category shortened to Component, then the
        // event name and the message with its delimiter escaped as \|. Last come the scope and
        // state pairs, with values that contain spaces quoted and backslashes doubled inside the
        // quotes.
        Assert.Equal(new[] { "WARN", "Component", "CODE", "Pool C:\\a b.xml \\| moved", "SessionId=s-1 launch_mode=\"lm launched\" Path=\"C:\\\\a b.xml\"" }, fields[1..]);
        // The provider reports the folder it wrote into as LogDirectory.
        Assert.Equal(Path.GetDirectoryName(path), provider.LogDirectory);
    }
}

using System.Security.Cryptography;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// The orchestrator for NLM log submission. It owns the three lifecycle triggers:
///
/// 1. <b>First-contact</b> — generate + persist the per-install seed, call
///    <c>RegisterInstallAsync</c>, and on success stamp the marker + write the one-time boot
///    event. Skipped once the marker exists, unless forced.
/// 2. <b>Boot event</b> — the BOOT carrier row, written once per session into the submission buffer.
/// 3. <b>Drain-on-close</b> — a bounded drain of the buffered records.
///
/// Every operation runs inside the NLM session scope (SessionId + launch_mode).
/// </summary>
internal sealed class LogSubmissionLifecycleService
{
    private const int SeedBytes = 20;   // 40 lowercase hex chars
    private const int SeedHexLength = SeedBytes * 2;
    private const int MaxDrainLoops = 50; // hard guard so a cycling buffer can't spin the shutdown path

    private readonly LogsClient _logsClient;
    private readonly SubmissionBuffer _buffer;
    private readonly IInstallSeedStore _seedStore;
    private readonly NwSessionContext _session;
    private readonly ILogger<LogSubmissionLifecycleService> _logger;
    private readonly string _markerPath;
    private readonly LogEventRecordBuilder _recordBuilder;

    private volatile bool _bootEventSubmitted;

    public LogSubmissionLifecycleService(
        LogsClient logsClient,
        SubmissionBuffer buffer,
        IInstallSeedStore seedStore,
        NwSessionContext session,
        ILogger<LogSubmissionLifecycleService> logger,
        LogEventRecordBuilder recordBuilder)
        : this(logsClient, buffer, seedStore, session, logger, recordBuilder, NwProgramDataPaths.FirstContactMarkerPath)
    {
    }

    internal LogSubmissionLifecycleService(
        LogsClient logsClient,
        SubmissionBuffer buffer,
        IInstallSeedStore seedStore,
        NwSessionContext session,
        ILogger<LogSubmissionLifecycleService> logger,
        LogEventRecordBuilder recordBuilder,
        string markerPath)
    {
        ArgumentNullException.ThrowIfNull(logsClient);
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentNullException.ThrowIfNull(seedStore);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(recordBuilder);
        ArgumentException.ThrowIfNullOrWhiteSpace(markerPath);

        _logsClient = logsClient;
        _buffer = buffer;
        _seedStore = seedStore;
        _session = session;
        _logger = logger;
        _recordBuilder = recordBuilder;
        _markerPath = markerPath;
    }

    /// <summary>Opens the NLM session scope.</summary>
    private IDisposable? BeginSessionScope()
    {
        // These keys must match the whitelist in SubmissionLogProvider. Only those keys are copied
        // from scopes into submitted records.
        var state = new Dictionary<string, object?>
        {
            ["SessionId"] = _session.SessionId,
            ["launch_mode"] = _session.LaunchMode,
        };
        // A blank parent id is omitted entirely rather than sent empty.
        if (!string.IsNullOrWhiteSpace(_session.ParentSessionId))
        {
            state["parent_session_id"] = _session.ParentSessionId;
        }

        return _logger.BeginScope(state);
    }

    /// <summary>
    /// Attempts first-contact once per install; skips registration when the marker exists.
    /// Returns true when this install is (now or already) registered.
    /// </summary>
    public Task<bool> TryEnsureFirstContactAsync(string? activationKey, CancellationToken ct = default)
    {
        return RegisterCoreAsync(activationKey, force: false, ct);
    }

    /// <summary>
    /// Registers the install again regardless of the marker. An existing seed is reused.
    /// </summary>
    public Task<bool> ForceReRegisterAsync(string? activationKey, CancellationToken ct = default)
    {
        return RegisterCoreAsync(activationKey, force: true, ct);
    }

    private async Task<bool> RegisterCoreAsync(string? activationKey, bool force, CancellationToken ct)
    {
        // The scope opens before any logging so the warnings below carry the session ids. It is
        // disposed in finally on every path.
        var sessionScope = BeginSessionScope();
        try
        {
            // With the marker present there is no network call. The boot row is still written once
            // and the install counts as registered.
            if (!force && File.Exists(_markerPath))
            {
                SubmitBootEventIfNeeded();
                return true;
            }

            var existingSeed = _seedStore.GetSeedHex();
            // A seed is generated only when the store has none, so a forced re-register keeps the
            // seed already registered. Reading it back confirms the store actually kept it.
            if (string.IsNullOrEmpty(existingSeed))
            {
                _seedStore.SetSeedHex(GenerateSeedHex());
                if (string.IsNullOrEmpty(_seedStore.GetSeedHex()))
                {
                    // Store refused the seed; registration is impossible this session.
                    _logger.LogWarning("First-contact skipped: the install seed could not be persisted.");
                    return false;
                }
            }

            // A null activation key is sent as an empty string.
            var registered = await _logsClient.RegisterInstallAsync(
                activationKey ?? string.Empty,
                string.Empty,
                ct).ConfigureAwait(false);

            if (registered)
            {
                // WriteMarker swallows its own failure, so true is still returned. Without the
                // marker the drain skips and the next call registers again.
                WriteMarker();
                _logger.LogInformation(
                    new EventId(0, "LOGS_FIRST_CONTACT"),
                    "Log-submission first-contact registered this install.");
                SubmitBootEventIfNeeded();
            }

            return registered;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "First-contact attempt failed; the install stays unregistered this session.");
            return false;
        }
        finally
        {
            sessionScope?.Dispose();
        }
    }

    /// <summary>
    /// Bounded drain-on-close. Spends at most <paramref name="budget"/> so close never hangs.
    /// </summary>
    public void DrainOnClose(TimeSpan budget)
    {
        try
        {
            // The token cancels the drain's own requests once the budget passes. Wait returns
            // after at most the budget, and a drain exception reaches here wrapped and is
            // swallowed.
            using var cts = new CancellationTokenSource(budget);
            var task = Task.Run(() => DrainAsync(cts.Token), CancellationToken.None);
            task.Wait(budget);
        }
        catch
        {
            // Drain is best-effort. Never let shutdown throw.
        }
    }

    /// <summary>
    /// Drain loop: batch through the buffer, POST, delete on success / move to dead on rejection.
    /// Stops on an unregistered install (marker missing), an empty buffer, any other outcome,
    /// cancellation or the loop guard. Remaining records stay for a later drain.
    /// </summary>
    internal async Task DrainAsync(CancellationToken ct)
    {
        var sessionScope = BeginSessionScope();
        try
        {
            // Nothing is sent for an unregistered install. Records stay buffered for a later
            // session that has the marker.
            if (!File.Exists(_markerPath))
            {
                _logger.LogDebug("Drain skipped: install not first-contact-registered; buffer retained.");
                return;
            }

            // Each pass sends one batch of at most 100 records, so a single drain handles at most
            // 50 × 100 = 5000 records.
            for (var loop = 0; loop < MaxDrainLoops && !ct.IsCancellationRequested; loop++)
            {
                var batch = _buffer.PeekBatch(100);
                if (batch.Count == 0)
                {
                    return; // empty
                }

                // Records peeked but trimmed off stay in the buffer and are peeked again on the
                // next pass.
                var trimmed = TrimToBodyCap(batch);
                var body = "[" + string.Join(",", trimmed.Select(b => b.Json)) + "]";
                var result = await _logsClient.SubmitEventsAsync(body, ct).ConfigureAwait(false);

                switch (result.Kind)
                {
                    case LogsClient.EventsOutcomeKind.Ok:
                        // Only the files actually sent are removed.
                        _buffer.DeleteFiles(trimmed.Select(b => b.Path));
                        break; // loop continues while the buffer still has records

                    case LogsClient.EventsOutcomeKind.RejectBadRequest:
                        // A rejected batch is moved aside instead of retried, so it cannot block
                        // every later drain. The loop then continues.
                        _buffer.MoveToDead(trimmed.Select(b => b.Path));
                        break;

                    default:
                        // Any other outcome leaves the batch for a later drain.
                        _logger.LogDebug(
                            "Drain stopped on {Kind} (HTTP {Status}); remaining records retained.",
                            result.Kind, result.HttpStatus);
                        return;
                }
            }
        }
        finally
        {
            sessionScope?.Dispose();
        }
    }

    /// <summary>
    /// Keeps a drain batch under the 100 KB body cap: at least one record always proceeds;
    /// more are added while the running size stays within 102400.
    /// </summary>
    private static IReadOnlyList<(string Path, string Json)> TrimToBodyCap(
        IReadOnlyList<(string Path, string Json)> batch)
    {
        const int maxBodyBytes = 100 * 1024;
        // Example: for records of 30,000 characters each, the running total goes 64 → 30,065 →
        // 60,066 → 90,067. The fourth would reach 120,068 > 102,400, so three are kept. Sizes are
        // string lengths in characters.
        var running = 64L; // headroom for the enclosing array wrapper
        var kept = new List<(string Path, string Json)>(batch.Count);
        foreach (var (path, json) in batch)
        {
            running += json.Length + 1; // + the array-separator comma
            // The kept.Count check lets a first record larger than the cap still go out alone, so
            // the drain always makes progress.
            if (kept.Count > 0 && running > maxBodyBytes)
            {
                break;
            }

            kept.Add((path, json));
        }

        return kept;
    }

    /// <summary>
    /// The BOOT carrier row — written directly into the submission buffer (not through the
    /// provider), once per session.
    /// </summary>
    private void SubmitBootEventIfNeeded()
    {
        // The service is registered as a singleton, so this flag limits the boot row to one per
        // service instance.
        if (_bootEventSubmitted)
        {
            return;
        }

        // The flag is set before the record is built, so a failed build is not retried this
        // session.
        _bootEventSubmitted = true;
        try
        {
            var record = _recordBuilder.BuildEventRecord(
                logLevel: "INFO",
                logCategory: nameof(LogSubmissionLifecycleService),
                message: BuildBootMessage(),
                capturedAtUtc: DateTime.UtcNow.ToString("o"),
                null);
            _buffer.Append(record);
        }
        catch
        {
            // The boot row is best-effort; a failure must never disturb launch.
        }
    }

    private string BuildBootMessage()
    {
        var sb = new System.Text.StringBuilder();
        // Layout: BOOT, delimiter, escaped text, delimiter, then space-separated key=value pairs.
        // The session id is written as is, the other values through FormatValue.
        sb.Append("BOOT")
          .Append(LogGrammar.FieldDelimiter)
          .Append(LogGrammar.EscapeField("NLM session started"))
          .Append(LogGrammar.FieldDelimiter)
          .Append("sid=").Append(_session.SessionId)
          .Append(' ').Append("launch_mode").Append('=').Append(LogGrammar.FormatValue(_session.LaunchMode));
        if (!string.IsNullOrWhiteSpace(_session.ParentSessionId))
        {
            sb.Append(' ').Append("parent_session_id").Append('=').Append(LogGrammar.FormatValue(_session.ParentSessionId));
        }

        return sb.ToString();
    }

    private void WriteMarker()
    {
        try
        {
            // Creating the folder lets the first stamp succeed on a fresh install.
            var dir = Path.GetDirectoryName(_markerPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The file is left empty; only its existence is checked.
            File.WriteAllText(_markerPath, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not stamp the first-contact marker.");
        }
    }

    internal static string GenerateSeedHex()
    {
        var bytes = RandomNumberGenerator.GetBytes(SeedBytes);
        // explicit lowercase — Convert.ToHexString yields uppercase.
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        // The raw seed bytes are wiped once the hex string exists; only the hex copy is returned.
        CryptographicOperations.ZeroMemory(bytes);
        return hex;
    }
}

/*
 * Writes session start and stop rows as Information entries, wrapped in a scope dictionary of
 * session-correlation values that scope-aware loggers attach to the row. A start row always scopes
 * SessionId, launch_mode and the assembly's informational version, and adds parent_session_id when
 * one is set. When full is true, it also adds OS, runtime, machine, host process, computer id and
 * the caller-supplied init duration. A stop row scopes only SessionId and launch_mode.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// Emits NLM's session start/stop rows. <c>SessionId</c> + <c>launch_mode</c> ride on the
/// row's scope context; a full start also adds the environment (OS, .NET, machine, host
/// process, computer_id, init duration) to that scope.
/// </summary>
public sealed class SessionHeaderWriter
{
    /// <summary>
    /// Resolved once, when the type initializes, and shared by every instance.
    /// </summary>
    private static readonly string _nlmVersion = ResolveNlmVersion();

    private readonly ILogger<SessionHeaderWriter> _logger;
    private readonly NwSessionContext _session;
    private readonly IComputerIdProvider _computerId;
    private readonly IParentProcessProvider _parentProcess;

    public SessionHeaderWriter(
        ILogger<SessionHeaderWriter> logger,
        NwSessionContext session,
        IComputerIdProvider computerId,
        IParentProcessProvider parentProcess)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(computerId);
        ArgumentNullException.ThrowIfNull(parentProcess);
        _logger = logger;
        _session = session;
        _computerId = computerId;
        _parentProcess = parentProcess;
    }

    public void WriteSessionStart(bool full, long initDurationMs)
    {
        var state = new Dictionary<string, object?>
        {
            ["SessionId"] = _session.SessionId,
            ["launch_mode"] = _session.LaunchMode,
            ["nlm_version"] = _nlmVersion,
        };
        // A null or whitespace-only parent id is left out of the scope.
        if (!string.IsNullOrWhiteSpace(_session.ParentSessionId))
        {
            state["parent_session_id"] = _session.ParentSessionId;
        }

        if (full)
        {
            state["os"] = Environment.OSVersion.ToString();
            state["dotnet"] = RuntimeInformation.FrameworkDescription;
            state["machine"] = Environment.MachineName;
            state["host_process"] = _parentProcess.ProcessName;
            // If the provider throws, this falls back to an empty string so the start row is still
            // written.
            state["computer_id"] = SafeComputerId();
            state["init_duration_ms"] = initDurationMs;
        }

        // The scope is disposed right after the single row, so later rows do not inherit these
        // keys.
        using (_logger.BeginScope(state))
        {
            // Event name SESSION_START; the message text tells a full start apart from an embedded
            // activation start.
            _logger.LogInformation(new EventId(0, "SESSION_START"), full ? "NLM session started" : "NLM activation session started (embedded)");
        }
    }

    public void WriteSessionStop()
    {
        var state = new Dictionary<string, object?>
        {
            ["SessionId"] = _session.SessionId,
            ["launch_mode"] = _session.LaunchMode,
        };
        // The stop row's scope carries no parent_session_id, even when one is set.
        using (_logger.BeginScope(state))
        {
            _logger.LogInformation(new EventId(0, "SESSION_STOP"), "NLM session stopped");
        }
    }

    private string SafeComputerId()
    {
        try
        {
            return _computerId.GetComputerId();
        }
        catch
        {
            // Diagnostic string only; a failed hardware read must not break session start.
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps the full informational version string, including any "+" suffix, or "unknown" when the
    /// attribute is absent.
    /// </summary>
    private static string ResolveNlmVersion()
    {
        return typeof(SessionHeaderWriter).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "unknown";
    }
}

using System;
using System.Collections.Concurrent;
using System.IO;

using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// File-backed <see cref="ILoggerProvider"/> implementation. Emits to a daily file and implements
/// <see cref="ISupportExternalScope"/> so <c>using (logger.BeginScope(...))</c> operation scopes and
/// structured key/value properties land in the file rendered inline.
/// </summary>
public sealed class FileLogProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly string _logFilePath;
    /// <summary>
    /// One lock is handed to every logger this provider creates, so all categories take turns on
    /// the same object when writing to the single file.
    /// </summary>
    private readonly object _writeLock = new();
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();
    private IExternalScopeProvider? _scopeProvider;

    /// <summary>Production parameterless ctor — routes through <see cref="ResolveLogFilePath"/>.</summary>
    public FileLogProvider() : this(ResolveLogFilePath())
    {
    }

    /// <summary>
    /// Test seam. Production code routes through the parameterless ctor +
    /// <see cref="ResolveLogFilePath"/>.
    /// </summary>
    internal FileLogProvider(string logFilePath)
    {
        ArgumentNullException.ThrowIfNull(logFilePath);
        _logFilePath = logFilePath;
        try
        {
            // A bare file name gives an empty directory, so nothing is created and the current
            // directory is used.
            var dir = Path.GetDirectoryName(_logFilePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch
        {
            // Bad path → the per-write try/catch keeps failing silently; logging must never
            // bring the app down.
        }
    }

    /// <summary>The directory that holds the log file.</summary>
    public string LogDirectory => Path.GetDirectoryName(_logFilePath) ?? string.Empty;

    /// <inheritdoc />
    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopeProvider = scopeProvider;

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new FileLogger(name, _logFilePath, _writeLock, () => _scopeProvider));

    /// <inheritdoc />
    public void Dispose() => _loggers.Clear();

    /// <summary>
    /// The daily log path under ProgramData. Date-named, append-only, no rotation.
    /// </summary>
    public static string ResolveLogFilePath()
    {
        // The date is read once, at construction, in local time, so a process running past
        // midnight keeps writing to the file named for its start day.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var fileName = $"nw-{date}.log";
        return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZENRATOR", "NetworkLicenseManager", "Logs"),
            fileName);
    }
}

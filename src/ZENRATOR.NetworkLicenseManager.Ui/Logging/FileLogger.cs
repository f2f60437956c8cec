using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// One <see cref="ILogger"/> per distinct category, all wired to the shared log-file path +
/// writer lock + scope provider that the <see cref="FileLogProvider"/> owns.
/// <see cref="IsEnabled"/> only rejects <see cref="LogLevel.None"/>.
/// </summary>
internal sealed class FileLogger : ILogger
{
    private readonly string _component;
    private readonly string _logFilePath;
    private readonly object _writeLock;
    private readonly Func<IExternalScopeProvider?> _scopeProvider;

    public FileLogger(string category, string logFilePath, object writeLock, Func<IExternalScopeProvider?> scopeProvider)
    {
        _component = LogGrammar.ShortComponent(category);
        _logFilePath = logFilePath;
        _writeLock = writeLock;
        _scopeProvider = scopeProvider;
    }

    /// <inheritdoc />
    public IDisposable BeginScope<TState>(TState state)
        => _scopeProvider()?.Push(state!) ?? NullScope.Instance;

    /// <inheritdoc />
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    /// <inheritdoc />
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // A null formatter means there is no message to render, so nothing is written.
        if (!IsEnabled(logLevel) || formatter is null)
        {
            return;
        }
        var message = formatter(state, exception);
        // An empty message with no exception writes nothing. An empty message that has an
        // exception still writes a line carrying the exception text.
        if (string.IsNullOrEmpty(message) && exception is null)
        {
            return;
        }

        // Walk the active scopes and inline their key/value pairs onto the line tail,
        // followed by the state's own properties.
        var props = new List<KeyValuePair<string, object?>>();
        // Scopes that are not key/value sequences are skipped. Duplicate keys from nested scopes
        // are all appended, not merged.
        _scopeProvider()?.ForEachScope((scope, list) =>
        {
            if (scope is IEnumerable<KeyValuePair<string, object?>> kvs)
            {
                list.AddRange(kvs);
            }
        }, props);
        if (state is IReadOnlyList<KeyValuePair<string, object?>> stateProps)
        {
            foreach (var kv in stateProps)
            {
                // {OriginalFormat} is the message template that Microsoft.Extensions.Logging adds
                // to structured state. It is left out so the raw template is not repeated after
                // the rendered message.
                if (kv.Key != "{OriginalFormat}")
                {
                    props.Add(kv);
                }
            }
        }

        var line = LogGrammar.FormatLine(DateTime.UtcNow.ToString("O"), logLevel, _component, eventId.Name, message, props);
        if (exception is not null)
        {
            line += $"{Environment.NewLine}{exception}";
        }

        try
        {
            // The lock object is handed in by the provider. Every logger holding the same object
            // appends one whole line at a time.
            lock (_writeLock)
            {
                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never bring the app down — swallow I/O failures silently.
        }
    }

    /// <summary>Disposable noop — handed back when no scope provider is set.</summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        private NullScope() { }
        public void Dispose() { }
    }
}

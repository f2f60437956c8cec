/*
 * Collects log output in memory so tests can assert on it. Every logger it creates shares the
 * provider's scope provider, and each Log call flattens the key/value pairs of all active scopes
 * into one dictionary before queuing a LogRow with the formatted message.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.Tests;

/// <summary>One captured log row with the key/value pairs of its scopes.</summary>
public sealed record LogRow(string Category, LogLevel Level, string? EventName, string Message, IReadOnlyDictionary<string, object?> Scope);

/// <summary>Captures every log row, with its scopes, for the tests to read.</summary>
public sealed class CapturingLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    /// <summary>
    /// Starts with its own scope provider so BeginScope works on its own. When the provider is
    /// added to a logging factory, SetScopeProvider replaces it with the factory's shared one.
    /// </summary>
    private IExternalScopeProvider _scopes = new LoggerExternalScopeProvider();

    public ConcurrentQueue<LogRow> Rows { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose()
    {
    }

    private sealed class Logger(CapturingLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => owner._scopes.Push(state);

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var scope = new Dictionary<string, object?>();
            owner._scopes.ForEachScope((s, d) =>
            {
                if (s is IEnumerable<KeyValuePair<string, object?>> pairs)
                {
                    foreach (var pair in pairs)
                    {
                        // Scopes are visited outermost first, so an inner scope overwrites an
                        // outer key of the same name. Scopes that are not key/value lists, such as
                        // plain strings, add nothing.
                        d[pair.Key] = pair.Value;
                    }
                }
            }, scope);
            owner.Rows.Enqueue(new LogRow(category, logLevel, eventId.Name, formatter(state, exception), scope));
        }
    }
}

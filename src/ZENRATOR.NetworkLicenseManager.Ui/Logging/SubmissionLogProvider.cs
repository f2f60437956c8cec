/*
 * Sends log rows at Information or above into the submission buffer as event records. Each
 * SubmissionLogger passes its formatted message to the provider's Append. Append builds the level
 * token, prefixes the event name, caps the length at 2000 characters and snapshots whitelisted
 * scope keys. It then hands everything to LogEventRecordBuilder and appends the record to the
 * buffer. If the builder or buffer cannot be resolved, every later row is dropped, and any failure
 * inside Append is swallowed.
 */
using ZENRATOR.Licensing.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

// Logger provider that turns rows at Information and above into submission records through
// the LogEventRecordBuilder and appends them to the SubmissionBuffer. Both services are
// resolved lazily on first use.

internal sealed class SubmissionLogProvider : ILoggerProvider, ISupportExternalScope
{
    // Only these session-correlation keys are copied from the active scopes into a record.
    private static readonly string[] _scopeKeyWhitelist = new[]
    {
        "SessionId",
        "launch_mode",
        "parent_session_id",
    };

    private readonly IServiceProvider _services;
    /// <summary>
    /// The Lazy runs ResolveTransport at most once; a null result is cached and never retried.
    /// </summary>
    private readonly Lazy<(LogEventRecordBuilder Builder, SubmissionBuffer Buffer)?> _transport;
    /// <summary>
    /// Set through SetScopeProvider; until then BeginScope returns null and no scope keys are
    /// collected.
    /// </summary>
    private IExternalScopeProvider? _scopeProvider;

    public SubmissionLogProvider(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        _services = services;
        _transport = new Lazy<(LogEventRecordBuilder, SubmissionBuffer)?>(ResolveTransport);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new SubmissionLogger(this, categoryName);
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public void Dispose()
    {
    }

    private (LogEventRecordBuilder Builder, SubmissionBuffer Buffer)? ResolveTransport()
    {
        try
        {
            return (
                _services.GetRequiredService<LogEventRecordBuilder>(),
                _services.GetRequiredService<SubmissionBuffer>());
        }
        catch
        {
            // A missing or failing registration yields null instead of throwing into the logging
            // pipeline.
            return null;
        }
    }

    private void Append(
        LogLevel logLevel,
        EventId eventId,
        string category,
        string message,
        Exception? exception)
    {
        try
        {
            var transport = _transport.Value;
            if (transport is null)
            {
                return;
            }

            var level = LogGrammar.LevelToken(logLevel);
            // The exception type and message follow a literal " | ", e.g. "Failed |
            // System.IO.IOException: Disk full".
            var logMessage = exception is null
                ? message
                : $"{message} | {exception.GetType().FullName}: {exception.Message}";
            if (!string.IsNullOrEmpty(eventId.Name))
            {
                // The combined text is escaped, so its own " | " separators become " \| " after
                // the event-name field.
                logMessage = $"{eventId.Name} | {LogGrammar.EscapeField(logMessage)}";
            }

            const int maxMessageLength = 2000;
            if (logMessage.Length > maxMessageLength)
            {
                // Truncation keeps 1997 characters plus "...", so the result is exactly 2000;
                // escaping has already run and counts toward the cap.
                logMessage = logMessage[..(maxMessageLength - 3)] + "...";
            }

            var scopeSnapshot = CollectWhitelistedScope();

            var record = transport.Value.Builder.BuildEventRecord(
                level,
                category,
                logMessage,
                DateTime.UtcNow.ToString("o"),
                scopeSnapshot);

            transport.Value.Buffer.Append(record);
        }
        catch
        {
            // Observability never disturbs the host.
        }
    }

    private Dictionary<string, object?>? CollectWhitelistedScope()
    {
        if (_scopeProvider is null)
        {
            return null;
        }

        Dictionary<string, object?>? collected = null;
        // The static lambda gets the dictionary through the state argument instead of capturing
        // it. When a key appears in several scopes, the last scope visited wins.
        _scopeProvider.ForEachScope(static (scope, state) =>
        {
            // Only scopes whose state enumerates string/object pairs contribute, such as the
            // Dictionary<string, object?> scopes built for session rows.
            if (scope is not IEnumerable<KeyValuePair<string, object?>> kvps)
            {
                return;
            }

            foreach (var pair in kvps)
            {
                if (Array.IndexOf(_scopeKeyWhitelist, pair.Key) >= 0)
                {
                    state[pair.Key] = pair.Value;
                }
            }
        }, collected = new Dictionary<string, object?>(_scopeKeyWhitelist.Length));

        // An empty result is reported as null rather than as an empty dictionary.
        return collected.Count > 0 ? collected : null;
    }

    private sealed class SubmissionLogger : ILogger
    {
        private readonly SubmissionLogProvider _provider;
        private readonly string _category;

        public SubmissionLogger(SubmissionLogProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull
        {
            return _provider._scopeProvider?.Push(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Trace and Debug rows are never submitted, whatever filters the host configures.
            return logLevel >= LogLevel.Information && logLevel != LogLevel.None;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // A null formatter drops the row, since there is no way to render the message.
            if (!IsEnabled(logLevel) || formatter is null)
            {
                return;
            }

            var message = formatter(state, exception);
            // An empty message with an exception still goes through, so the exception text is
            // recorded.
            if (string.IsNullOrEmpty(message) && exception is null)
            {
                return;
            }

            _provider.Append(logLevel, eventId, _category, message, exception);
        }
    }
}

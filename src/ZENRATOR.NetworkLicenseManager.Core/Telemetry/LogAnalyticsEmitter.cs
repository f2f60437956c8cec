using Microsoft.Extensions.Logging;
using ZENRATOR.Qlm.PublicClient.Telemetry;

namespace ZENRATOR.NetworkLicenseManager.Core.Telemetry;

/// <summary>
/// Writes each analytics event as a log row, its attributes as key=value pairs in the message, so
/// they reach the log file and the submission buffer.
/// </summary>
internal sealed class LogAnalyticsEmitter : IAnalyticsEmitter
{
    private readonly ILogger<LogAnalyticsEmitter> _logger;

    public LogAnalyticsEmitter(ILogger<LogAnalyticsEmitter> logger) => _logger = logger;

    public Task EmitAsync(string kind, IReadOnlyDictionary<string, string> attributes, CancellationToken ct = default)
    {
        // Attributes are joined in the dictionary's own order. An empty dictionary gives an empty
        // pairs string, and the row is still logged with just the kind.
        var pairs = string.Join(' ', attributes.Select(a => $"{a.Key}={a.Value}"));
        _logger.LogInformation(new EventId(0, "ANALYTICS"), "Analytics event {Kind} {Attributes}", kind, pairs);

        return Task.CompletedTask;
    }
}

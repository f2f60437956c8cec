using Microsoft.Extensions.Logging;
using ZENRATOR.Qlm.PublicClient.Telemetry;

namespace ZENRATOR.NetworkLicenseManager.Core.Telemetry;

/// <summary>Writes each analytics event as a log row, so it reaches the log file and the submission buffer.</summary>
internal sealed class LogAnalyticsEmitter : IAnalyticsEmitter
{
    private readonly ILogger<LogAnalyticsEmitter> _logger;

    public LogAnalyticsEmitter(ILogger<LogAnalyticsEmitter> logger) => _logger = logger;

    public Task EmitAsync(string kind, IReadOnlyDictionary<string, string> attributes, CancellationToken ct = default)
    {
        using (_logger.BeginScope(attributes.Select(a => new KeyValuePair<string, object?>(a.Key, a.Value)).ToList()))
        {
            _logger.LogInformation(new EventId(0, "ANALYTICS"), "Analytics event {Kind}", kind);
        }

        return Task.CompletedTask;
    }
}

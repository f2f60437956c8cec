namespace ZENRATOR.Qlm.PublicClient.Telemetry;

/// <summary>Receives the analytics events the public client publishes.</summary>
public interface IAnalyticsEmitter
{
    /// <summary>
    /// The client passes kind "PublishAnalytics", with identity values already hashed.
    /// </summary>
    Task EmitAsync(string kind, IReadOnlyDictionary<string, string> attributes, CancellationToken ct = default);
}

using System.Globalization;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Dtos;

namespace ZENRATOR.Analytics.Client;

/// <summary>A seat released from a seat pool.</summary>
public sealed record ReleaseEvent(
    string ActivationKey,
    string ComputerId,
    int ProductId,
    DateTimeOffset ReleasedAt,
    string ClientVersion,
    bool IsCurrentMachine,
    int SeatsRemaining);

/// <summary>Publishes the NLM's analytics events.</summary>
public interface IAnalyticsClient
{
    /// <summary>
    /// The publish task is returned as is, so its failures reach the caller.
    /// </summary>
    Task EmitReleaseAsync(ReleaseEvent releaseEvent, CancellationToken ct);
}

/// <summary>Hands each event to <see cref="IQlmPublicClient.PublishAnalyticsAsync"/>, which hashes its identity.</summary>
internal sealed class AnalyticsClient : IAnalyticsClient
{
    private readonly IQlmPublicClient _client;

    public AnalyticsClient(IQlmPublicClient client) => _client = client;

    /// <summary>
    /// Values use the invariant culture, so numbers and dates do not follow the machine's locale.
    /// "O" keeps the offset. The flag is written as lowercase "true"/"false", not as
    /// bool.ToString's "True".
    /// </summary>
    public Task EmitReleaseAsync(ReleaseEvent releaseEvent, CancellationToken ct) =>
        _client.PublishAnalyticsAsync(
            new PublishAnalyticsRequest(
                releaseEvent.ActivationKey,
                string.Empty,
                releaseEvent.ComputerId,
                new Dictionary<string, string>
                {
                    ["event"] = "seat_released",
                    ["product_id"] = releaseEvent.ProductId.ToString(CultureInfo.InvariantCulture),
                    ["released_at"] = releaseEvent.ReleasedAt.ToString("O", CultureInfo.InvariantCulture),
                    ["client_version"] = releaseEvent.ClientVersion,
                    ["is_current_machine"] = releaseEvent.IsCurrentMachine ? "true" : "false",
                    ["seats_remaining"] = releaseEvent.SeatsRemaining.ToString(CultureInfo.InvariantCulture),
                }),
            ct);
}

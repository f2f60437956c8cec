using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

/// <summary>
/// Request parameters for publishing analytics data.
/// </summary>
public sealed record PublishAnalyticsRequest(
    string ActivationKey,
    string ComputerKey,
    [property: JsonPropertyName("ComputerID")] string ComputerId,
    IReadOnlyDictionary<string, string> Attributes
);

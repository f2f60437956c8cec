using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

/// <summary>
/// Request parameters for seat deactivation.
/// </summary>
public sealed record SeatDeactivateRequest(
    string ActivationKey,

    [property: JsonPropertyName("ComputerID")]
    string ComputerId,

    string ComputerKey,

    [property: JsonPropertyName("TargetComputerID")]
    string TargetComputerId,

    string RequestedByEmail
);

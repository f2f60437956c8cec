using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

/// <summary>
/// Request to activate a floating license seat.
/// </summary>
public sealed record ActivateFloatingRequest(
    string ActivationKey,
    [property: JsonPropertyName("ComputerID")] string ComputerId,
    [property: JsonPropertyName("ProductID")] int ProductId,
    int MajorVersion,
    int MinorVersion);

/// <summary>
/// Result of a floating activation request.
/// </summary>
public sealed record ActivateFloatingResult(
    bool Success,
    string? ComputerKey,
    IReadOnlyList<FloatingNodeDto> Nodes,
    int? RemainingSeats,
    string? ServerMessage,
    string? ErrorMessage);

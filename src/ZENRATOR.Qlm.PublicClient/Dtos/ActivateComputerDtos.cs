using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

/// <summary>
/// Request to activate a computer against the QLM licensing server.
/// </summary>
public sealed record ActivateComputerRequest(
    string ActivationKey,
    [property: JsonPropertyName("ComputerID")] string ComputerId,
    string ComputerName,
    string QlmVersion,
    string PlatformInfo);

/// <summary>
/// Result of a computer activation request.
/// </summary>
public sealed record ActivateComputerResult(
    bool Success,
    string? ComputerKey,
    string? RawServerResponseXml,
    string? NormalisedActivationKey,
    [property: JsonPropertyName("ProductID")] int? ProductId,
    int? MajorVersion,
    int? MinorVersion,
    string? ErrorMessage);

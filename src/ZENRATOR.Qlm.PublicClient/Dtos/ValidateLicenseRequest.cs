/*
 * A license validation request for System.Text.Json, where the attributes write ComputerId as
 * ComputerID and ProductId as ProductID, and ProductId, MajorVersion and MaxDaysOffline are
 * integers.
 */
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record ValidateLicenseRequest(
    string ActivationKey,
    [property: JsonPropertyName("ComputerID")] string ComputerId,
    string ComputerKey,
    [property: JsonPropertyName("ProductID")] int ProductId,
    int MajorVersion,
    int MaxDaysOffline);

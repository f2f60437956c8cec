using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

/// <summary>
/// Request to retrieve the entitlement version for an activation key and product.
/// </summary>
public sealed record EntitledVersionRequest(
    string ActivationKey,
    [property: JsonPropertyName("ProductID")] int ProductId,
    int BaselineMajor,
    int BaselineMinor);

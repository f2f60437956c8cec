/*
 * A request record whose ComputerId property is written to JSON under the name ComputerID by the
 * JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record SubscriptionExpiryRequest(
    string ActivationKey,
    [property: JsonPropertyName("ComputerID")] string ComputerId,
    string ComputerKey);

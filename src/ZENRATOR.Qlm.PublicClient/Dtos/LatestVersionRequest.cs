/*
 * Immutable request record holding a product number, serialized as ProductID, plus baseline major
 * and minor numbers.
 */
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record LatestVersionRequest(
    [property: JsonPropertyName("ProductID")]
    int ProductId,
    int BaselineMajor,
    int BaselineMinor
);

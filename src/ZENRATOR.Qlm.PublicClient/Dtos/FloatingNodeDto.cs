/*
 * Immutable node record; System.Text.Json reads and writes its identifier under the JSON name
 * ComputerID.
 */
using System;
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record FloatingNodeDto(
    [property: JsonPropertyName("ComputerID")]
    string ComputerId,
    string? ComputerName,
    DateTimeOffset ActivatedAt
);

/*
 * Describes one seat as an immutable record; System.Text.Json reads and writes ComputerId under
 * the JSON name "ComputerID".
 */
using System;
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record SeatDto(
    [property: JsonPropertyName("ComputerID")]
    string ComputerId,

    string ComputerName,

    DateTimeOffset ActivationDate,

    bool IsActive
);

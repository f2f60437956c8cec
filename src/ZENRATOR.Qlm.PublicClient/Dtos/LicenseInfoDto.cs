/*
 * Immutable license details record; System.Text.Json maps ProductId to the JSON name ProductID,
 * and ExpiryDate is nullable, unlike the count and version fields.
 */
using System;
using System.Text.Json.Serialization;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record LicenseInfoDto(
    string? LicenseModel,
    int NumberOfLicenses,
    int MajorVersion,
    int MinorVersion,
    [property: JsonPropertyName("ProductID")]
    int ProductId,
    string? ProductProperties,
    DateTimeOffset? ExpiryDate,
    bool IsRevoked
);

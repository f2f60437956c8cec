/*
 * Lookup outcome: a Found flag, license details that may be null, error text and the raw server
 * response.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record LicenseInfoResult(
    bool Found,
    LicenseInfoDto? Info,
    string? ErrorMessage,
    string? RawServerResponse
);

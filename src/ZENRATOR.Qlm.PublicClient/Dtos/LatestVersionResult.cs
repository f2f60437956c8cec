/*
 * Immutable outcome record: a success flag, optional version parts, the raw server text and an
 * error message.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record LatestVersionResult(
    bool Success,
    string? Version,
    int? MajorVersion,
    int? MinorVersion,
    string? RawServerResponse,
    string? ErrorMessage
);

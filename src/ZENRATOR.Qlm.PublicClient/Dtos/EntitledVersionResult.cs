/*
 * Immutable outcome record: a success flag, an optional major number, a version string and error
 * text.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record EntitledVersionResult(
    bool Success,
    int? EntitledMajor,
    string? ResolvedVersion,
    string? ErrorMessage
);

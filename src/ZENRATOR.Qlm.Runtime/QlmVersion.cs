/*
 * Holds the result of a latest-version query. The client sets an optional field to null when the
 * service gave back nothing usable.
 */
namespace ZENRATOR.Qlm.Runtime;

public sealed record QlmVersion(
    string Version,
    string? DownloadUrl,
    string? Notes,
    string? ServerResponse);

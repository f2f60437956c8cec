/*
 * Holds a floating location publish outcome: success flag, optional server message and optional
 * error message.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record PublishFloatingLocationResult(
    bool Success,
    string? ServerMessage,
    string? ErrorMessage
);

/*
 * Holds a seat deactivation outcome: success flag, optional remaining seat count and optional
 * error message.
 */
namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record SeatDeactivateResult(
    bool Success,
    int? RemainingSeats,
    string? ErrorMessage
);

/*
 * Holds a seat list outcome: success flag, read-only list of seats and optional error message.
 */
using System.Collections.Generic;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record SeatListResult(
    bool Success,
    IReadOnlyList<SeatDto> Seats,
    string? ErrorMessage
);

/*
 * Holds a maintenance renewal outcome: found flag, optional expiry date and optional error
 * message.
 */
using System;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record MaintenanceRenewalResult(
    bool Found,
    DateTimeOffset? ExpiryDate,
    string? ErrorMessage
);

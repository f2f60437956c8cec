/*
 * The result of an expiry lookup: ExpiryDate and ErrorMessage may be null, but RawServerResponse
 * is declared non-nullable.
 */
using System;

namespace ZENRATOR.Qlm.PublicClient.Dtos;

public sealed record SubscriptionExpiryResult(
    bool Found,
    DateTimeOffset? ExpiryDate,
    string? ErrorMessage,
    string RawServerResponse);

/*
 * Declares the licence server's public operations. They cover licence and maintenance lookups,
 * validation and subscription expiry, version queries, computer-bound and floating activation,
 * seat listing and deactivation, publishing a floating seat pool's location, and analytics. Every
 * call is asynchronous and takes an optional cancellation token.
 */
using ZENRATOR.Qlm.PublicClient.Dtos;

namespace ZENRATOR.Qlm.PublicClient;

/// <summary>The ZENRATOR licence server's public verbs (<c>/v27/public/**</c>).</summary>
public interface IQlmPublicClient
{
    Task<LicenseInfoResult> GetLicenseInfoAsync(string activationKey, CancellationToken ct = default);

    Task<ServerValidateResult> ValidateLicenseOnServerAsync(ValidateLicenseRequest request, CancellationToken ct = default);

    Task<MaintenanceRenewalResult> GetMaintenanceRenewalDateAsync(string activationKey, CancellationToken ct = default);

    Task<SubscriptionExpiryResult> GetSubscriptionExpiryDateAsync(SubscriptionExpiryRequest request, CancellationToken ct = default);

    /// <summary>
    /// Lists the seats issued under one activation key.
    /// </summary>
    Task<SeatListResult> ListSeatsAsync(string activationKey, CancellationToken ct = default);

    Task<LatestVersionResult> GetLatestVersionAsync(LatestVersionRequest request, CancellationToken ct = default);

    Task<EntitledVersionResult> GetEntitledVersionAsync(EntitledVersionRequest request, CancellationToken ct = default);

    Task<ActivateComputerResult> ActivateComputerBoundAsync(ActivateComputerRequest request, CancellationToken ct = default);

    Task<ActivateFloatingResult> ActivateFloatingAsync(ActivateFloatingRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes the activation key and the path of the seat-pool XML file whose location is reported
    /// to the server.
    /// </summary>
    Task<PublishFloatingLocationResult> PublishFloatingLicenseLocationAsync(string activationKey, string xmlPath, CancellationToken ct = default);

    Task<SeatDeactivateResult> DeactivateSeatAsync(SeatDeactivateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns no result object, unlike every other member.
    /// </summary>
    Task PublishAnalyticsAsync(PublishAnalyticsRequest request, CancellationToken ct = default);
}

using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Dtos;

namespace ZENRATOR.NetworkLicenseManager.Core.Activation;

public sealed record OnPremiseDeactivationOutcome(bool Success, string? Message);

/// <summary>Deactivates a network licence: releases it on the server, then deletes its seat-pool file.</summary>
public interface IOnPremiseDeactivator
{
    Task<OnPremiseDeactivationOutcome> DeactivateAsync(ProductDescriptor descriptor, int majorVersion, int minorVersion, string xmlPath, CancellationToken ct);
}

internal sealed class OnPremiseDeactivator : IOnPremiseDeactivator
{
    private readonly IQlmPublicClient _client;
    private readonly IComputerIdProvider _computerId;
    private readonly ILogger<OnPremiseDeactivator> _logger;

    public OnPremiseDeactivator(IQlmPublicClient client, IComputerIdProvider computerId, ILogger<OnPremiseDeactivator> logger)
    {
        _client = client;
        _computerId = computerId;
        _logger = logger;
    }

    /// <summary>
    /// The steps run in order: read the pool, check its key, release on the server, then delete the
    /// file. A refusal or error leaves the file in place, so the deactivation can be retried.
    /// </summary>
    public async Task<OnPremiseDeactivationOutcome> DeactivateAsync(
        ProductDescriptor descriptor, int majorVersion, int minorVersion, string xmlPath, CancellationToken ct)
    {
        QlmFloatingLicensesDocument document;
        try
        {
            document = SeatPoolXml.Parse(await File.ReadAllBytesAsync(xmlPath, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new OnPremiseDeactivationOutcome(false, $"The seat-pool file could not be read: {ex.Message}");
        }

        // A pool without a key stops here, before any server call.
        if (string.IsNullOrWhiteSpace(document.ActivationKey))
        {
            return new OnPremiseDeactivationOutcome(false, "The seat-pool file carries no activation key to deactivate.");
        }

        try
        {
            var computerId = _computerId.GetComputerId();
            // This machine's computer id fills both id positions. A missing ComputerKey is sent as
            // an empty string.
            var result = await _client.DeactivateSeatAsync(
                new SeatDeactivateRequest(document.ActivationKey, computerId, document.ComputerKey ?? string.Empty, computerId, string.Empty),
                ct).ConfigureAwait(false);
            if (!result.Success)
            {
                return new OnPremiseDeactivationOutcome(false, result.ErrorMessage ?? "The licence server refused the deactivation.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Deactivation of {Product} at {Path} failed.", descriptor.ProductName, xmlPath);
            return new OnPremiseDeactivationOutcome(false, ServerMessage.From(ex));
        }

        // This is reached only after the server accepted the release.
        File.Delete(xmlPath);
        return new OnPremiseDeactivationOutcome(true,
            $"The {descriptor.ProductName} v{majorVersion}.{minorVersion} licence was deactivated and {xmlPath} deleted.");
    }
}

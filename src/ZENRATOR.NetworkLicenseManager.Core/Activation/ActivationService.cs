using System.Globalization;
using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Dtos;

namespace ZENRATOR.NetworkLicenseManager.Core.Activation;

/// <summary>One floating activation: the product, the key, where the seat pool goes, and the version when the caller knows it.</summary>
public sealed record ActivationRequest(
    ProductDescriptor Descriptor,
    string ActivationKey,
    string XmlPath,
    int? MajorVersion,
    int? MinorVersion,
    KeyValidationResult? Validation);

public sealed record ActivationResult(
    bool Success,
    string XmlPath,
    LatestVersionResult? DetectedVersion,
    int FloatingSeats,
    string? Error);

/// <summary>Activates a floating licence and writes its seat-pool XML.</summary>
public interface IActivationService
{
    Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct);
}

/// <summary>
/// Resolves the version, activates the floating licence on the server, writes the seat-pool XML
/// with the nodes the server returned and publishes its location. A refusal ends in a failed
/// result carrying the server's message, and no file is written.
/// </summary>
internal sealed class ActivationService : IActivationService
{
    private readonly IQlmPublicClient _client;
    private readonly IComputerIdProvider _computerId;
    private readonly ILogger<ActivationService> _logger;

    public ActivationService(IQlmPublicClient client, IComputerIdProvider computerId, ILogger<ActivationService> logger)
    {
        _client = client;
        _computerId = computerId;
        _logger = logger;
    }

    public async Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var validation = request.Validation;
        // A null validation gives false here, because a lifted comparison with null is false.
        var eligible = validation?.EligibleMajor > 0;
        // The explicit major wins. Otherwise the key's eligible major is used when it is above 0,
        // then the key's own major, then 0. Example: no request major and EligibleMajor 7 gives
        // major 7.
        var major = request.MajorVersion ?? (eligible ? validation!.EligibleMajor : validation?.MajorVersion ?? 0);
        // An eligible major starts at minor 0, because the key's own minor belongs to the key's
        // own major.
        var minor = request.MinorVersion ?? (eligible ? 0 : validation?.MinorVersion ?? 0);
        LatestVersionResult? latest = null;
        try
        {
            latest = await _client.GetLatestVersionAsync(
                new LatestVersionRequest(request.Descriptor.ProductID, major, minor), ct).ConfigureAwait(false);
            // A failed version lookup stops before activation, and the result still carries what
            // the server reported.
            if (!latest.Success)
            {
                return Failed(request, latest, latest.ErrorMessage ?? "The licence server did not report a version.");
            }

            // The server's minor is taken only for the same major. Example: asking 7.0 with the
            // server at 7.3 activates 7.3. With the server at 8.1, it stays 7.0.
            if (latest.MajorVersion == major && latest.MinorVersion is { } latestMinor)
            {
                minor = latestMinor;
            }

            // The seat is activated for this machine's computer id.
            var activation = await _client.ActivateFloatingAsync(
                new ActivateFloatingRequest(request.ActivationKey, _computerId.GetComputerId(), request.Descriptor.ProductID, major, minor),
                ct).ConfigureAwait(false);
            if (!activation.Success)
            {
                // The first message present is used: the error, then the server message, then the
                // fixed text.
                return Failed(request, latest, activation.ErrorMessage ?? activation.ServerMessage ?? "The licence server refused the activation.");
            }

            // With no nodes returned, the pool is written with zero seats.
            var nodes = activation.Nodes ?? Array.Empty<FloatingNodeDto>();
            // The file is written before its location is published, so the published path already
            // exists.
            SeatPoolXml.Write(request.XmlPath, new QlmFloatingLicensesDocument
            {
                ActivationKey = request.ActivationKey,
                ComputerKey = activation.ComputerKey,
                MajorVersion = major,
                MinorVersion = minor,
                Nodes = nodes.Select(n => new QlmFloatingLicensesNode
                {
                    Name = n.ComputerId,
                    ActivationDate = n.ActivatedAt.ToString("O", CultureInfo.InvariantCulture),
                    Offline = "False",
                }).ToArray(),
            });

            // A failed publish is only logged. The activation still succeeds because the pool file
            // is in place.
            var published = await _client.PublishFloatingLicenseLocationAsync(request.ActivationKey, request.XmlPath, ct).ConfigureAwait(false);
            if (!published.Success)
            {
                _logger.LogWarning("The seat pool at {Path} was written but its location was not published: {Error}", request.XmlPath, published.ErrorMessage);
            }

            // The validated seat count is preferred. The node count is used only when that is
            // missing. Example: no validation and 3 nodes gives 3.
            return new ActivationResult(true, request.XmlPath, latest, validation?.FloatingSeats ?? nodes.Count, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Activation of {Product} failed.", request.Descriptor.ProductName);
            return Failed(request, latest, ServerMessage.From(ex));
        }
    }

    /// <summary>
    /// The seat count falls back to 0 because no nodes are known on failure.
    /// </summary>
    private static ActivationResult Failed(ActivationRequest request, LatestVersionResult? latest, string error) =>
        new(false, request.XmlPath, latest, request.Validation?.FloatingSeats ?? 0, error);
}

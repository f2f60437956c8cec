using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;

namespace ZENRATOR.NetworkLicenseManager.Core;

/// <summary>Re-activates a seat pool without UI (<c>--mode reactivate-pool</c>).</summary>
public interface IHeadlessReactivateRunner
{
    /// <summary>0 when the pool was re-activated and written, else 1.</summary>
    Task<int> RunAsync(string productName, int majorVersion, string activationKey, string xmlPath, CancellationToken ct);
}

/// <summary>
/// The exit code is 0 only when the key validated and the activation wrote the pool; every failure
/// logs and returns 1.
/// </summary>
internal sealed class HeadlessReactivateRunner : IHeadlessReactivateRunner
{
    private readonly IProductRegistry _registry;
    private readonly IActivationKeyValidator _validator;
    private readonly IActivationService _activation;
    private readonly ILogger<HeadlessReactivateRunner> _logger;

    public HeadlessReactivateRunner(
        IProductRegistry registry,
        IActivationKeyValidator validator,
        IActivationService activation,
        ILogger<HeadlessReactivateRunner> logger)
    {
        _registry = registry;
        _validator = validator;
        _activation = activation;
        _logger = logger;
    }

    public async Task<int> RunAsync(string productName, int majorVersion, string activationKey, string xmlPath, CancellationToken ct)
    {
        // An unknown product or a blank path ends the run before the key reaches the validator.
        if (!_registry.TryGetByName(productName, out var descriptor) || string.IsNullOrWhiteSpace(xmlPath))
        {
            _logger.LogError("Headless re-activation needs a known --product and a --path (got {Product}, {Path}).", productName, xmlPath);
            return 1;
        }

        // The validation is passed on, so its eligible major and seat count shape the activation.
        var validation = await _validator.ValidateAsync(activationKey, ct).ConfigureAwait(false);
        if (!validation.IsValid)
        {
            _logger.LogError("Headless re-activation: the key was not accepted: {Error}", validation.ErrorMessage);
            return 1;
        }

        // A major of 0 or less becomes null, letting the validated key choose it. The minor is
        // always left to the key and the server.
        var result = await _activation.ActivateAsync(
            new ActivationRequest(descriptor, activationKey, xmlPath, majorVersion > 0 ? majorVersion : null, null, validation), ct)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            _logger.LogError("Headless re-activation of {Path} failed: {Error}", xmlPath, result.Error);
            return 1;
        }

        _logger.LogInformation("Headless re-activation wrote {Path}.", xmlPath);
        return 0;
    }
}

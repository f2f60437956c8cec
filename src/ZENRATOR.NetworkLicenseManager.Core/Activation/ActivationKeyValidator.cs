using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Dtos;
using ZENRATOR.Qlm.PublicClient.Transport;

namespace ZENRATOR.NetworkLicenseManager.Core.Activation;

/// <summary>What the licence server says of one activation key.</summary>
public sealed record KeyValidationResult(
    bool IsValid,
    int ProductID,
    string? ProductName,
    int MajorVersion,
    int MinorVersion,
    int FloatingSeats,
    string? ActivationKey,
    string? RawDetail,
    string? ErrorMessage,
    int EligibleMajor = 0);

/// <summary>Validates an activation key against the licence server.</summary>
public interface IActivationKeyValidator
{
    Task<KeyValidationResult> ValidateAsync(string activationKey, CancellationToken ct);
}

/// <summary>
/// Reads the key's licence info (it must be found and not revoked), then the major version the
/// key is entitled to. Any refusal, or a client failure, gives an invalid result carrying the
/// server's message.
/// </summary>
internal sealed class ActivationKeyValidator : IActivationKeyValidator
{
    private readonly IQlmPublicClient _client;
    private readonly ILogger<ActivationKeyValidator> _logger;

    public ActivationKeyValidator(IQlmPublicClient client, ILogger<ActivationKeyValidator> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<KeyValidationResult> ValidateAsync(string activationKey, CancellationToken ct)
    {
        try
        {
            var info = await _client.GetLicenseInfoAsync(activationKey, ct).ConfigureAwait(false);
            if (!info.Found || info.Info is null)
            {
                return Invalid(info.ErrorMessage ?? "The licence server did not recognise that key.", info.RawServerResponse);
            }

            if (info.Info.IsRevoked)
            {
                return Invalid("This licence key has been revoked.", info.RawServerResponse);
            }

            var entitled = await _client.GetEntitledVersionAsync(
                new EntitledVersionRequest(activationKey, info.Info.ProductId, info.Info.MajorVersion, info.Info.MinorVersion),
                ct).ConfigureAwait(false);
            if (!entitled.Success)
            {
                return Invalid(entitled.ErrorMessage ?? "The licence server did not report the entitled version.", info.RawServerResponse);
            }

            return new KeyValidationResult(
                true,
                info.Info.ProductId,
                null,
                info.Info.MajorVersion,
                info.Info.MinorVersion,
                info.Info.NumberOfLicenses,
                activationKey,
                info.RawServerResponse,
                null,
                entitled.EntitledMajor ?? 0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Key validation failed.");
            return Invalid(ServerMessage.From(ex), (ex as PublicClientHttpException)?.RawResponseBody);
        }
    }

    private static KeyValidationResult Invalid(string message, string? detail) =>
        new(false, 0, null, 0, 0, 0, null, detail, message);
}

/// <summary>The human-readable message of a licence-server failure.</summary>
internal static class ServerMessage
{
    /// <summary>The <c>message</c> of the server's <c>{code, message}</c> body when there is one, else the exception's.</summary>
    internal static string From(Exception ex)
    {
        if (ex is PublicClientHttpException { RawResponseBody: { Length: > 0 } body })
        {
            try
            {
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("message", out var message)
                    && message.GetString() is { Length: > 0 } text)
                {
                    return text;
                }
            }
            catch (JsonException)
            {
            }
        }

        return ex.Message;
    }
}

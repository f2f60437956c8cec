/*
 * Sends license, seat and version calls to the public licensing service as JSON POSTs and turns
 * each response into a typed result. Each public verb picks a pipeline through
 * SendReadEnvelopeAsync or SendActivationEnvelopeAsync. Both funnel into SendEnvelopeAsync, which
 * serialises the body once, builds and authenticates a fresh request per attempt, and maps
 * transport exceptions to PublicClientHttpException. ParseEnvelopeAsync then sorts the status
 * codes: rate limits and other rejections become failure results through each verb's onServerError
 * callback, while auth failures, 5xx responses and unusable bodies throw. Analytics publishing
 * makes no HTTP call and hands hashed attributes to the injected emitter.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZENRATOR.Qlm.Contracts.Routes;
using ZENRATOR.Qlm.PublicClient.Auth;
using ZENRATOR.Qlm.PublicClient.Dtos;
using ZENRATOR.Qlm.PublicClient.Telemetry;
using Microsoft.Extensions.Http;
using Polly;
using Polly.Extensions.Http;
using Polly.Timeout;

namespace ZENRATOR.Qlm.PublicClient.Transport;

/// <summary>
/// Typed-client implementation of <see cref="IQlmPublicClient"/>. Read verbs run through a
/// retry + per-attempt timeout policy; activation verbs run a single attempt with a longer timeout.
/// </summary>
public sealed class QlmPublicClientHttp : IQlmPublicClient
{
    /// <summary>
    /// Every path is sent as a POST relative to the HttpClient's BaseAddress. Because of the
    /// leading slash, it replaces any path already on that base address rather than being appended
    /// to it.
    /// </summary>
    private const string PathLicenseInfo = "/v27/public/license/info";
    private const string PathLicenseValidateServer = "/v27/public/license/validate-server";
    private const string PathLicenseMaintenance = "/v27/public/license/maintenance-renewal";
    private const string PathLicenseSubscription = "/v27/public/license/subscription-expiry";
    private const string PathLicenseActivateComp = "/v27/public/license/activate-computer";
    private const string PathLicenseActivateFloat = "/v27/public/license/activate-floating";
    private const string PathLicensePublishFloatingLocation = "/v27/public/license/publish-floating-location";
    private const string PathSeatDeactivate = "/v27/public/seat/deactivate";
    private const string PathSeatList = "/v27/public/seat/list";
    private const string PathVersionLatest = "/v27/public/version/latest";
    private const string PathVersionEntitled = "/v27/public/version/entitled";

    /// <summary>
    /// Short per-attempt timeout for the read verbs.
    /// </summary>
    private static readonly TimeSpan ReadAttemptTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Long per-attempt timeout for the activation verbs.
    /// </summary>
    private static readonly TimeSpan ActivationAttemptTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Read pipeline = 3 retries (250ms, 1s, 4s) on transient HTTP errors, wrapped around a
    /// per-attempt 30s timeout so each retry attempt gets a fresh budget. The response of a failed
    /// attempt is disposed before the next one, so its connection is not held.
    /// </summary>
    private static readonly IAsyncPolicy<HttpResponseMessage> ReadPipeline = Policy.WrapAsync<HttpResponseMessage>(
        HttpPolicyExtensions.HandleTransientHttpError()
            .WaitAndRetryAsync(3, attempt => TimeSpan.FromMilliseconds(250d * Math.Pow(4d, attempt - 1)),
                (outcome, _) => outcome.Result?.Dispose()),
        Policy.TimeoutAsync<HttpResponseMessage>(ReadAttemptTimeout, TimeoutStrategy.Pessimistic));

    /// <summary>
    /// Activation pipeline = per-attempt 60s, single attempt (no retry - the server may have
    /// already applied the change, so a blind retry risks doing it twice).
    /// </summary>
    private static readonly IAsyncPolicy<HttpResponseMessage> ActivationPipeline =
        Policy.TimeoutAsync<HttpResponseMessage>(ActivationAttemptTimeout, TimeoutStrategy.Pessimistic);

    /// <summary>
    /// Web defaults put camelCase property names on the wire and match names case-insensitively
    /// when reading responses. WhenWritingNull drops null properties from request bodies instead of
    /// sending JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Injected and never disposed by this class. Its BaseAddress must be set, because every
    /// request built here uses a relative path.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ITransportAuthenticator _authenticator;
    private readonly IAnalyticsEmitter _analyticsEmitter;
    private readonly AnalyticsRouting _analyticsRouting;

    /// <summary>
    /// Fails fast: a missing client, options, authenticator or emitter throws here instead of on
    /// the first request. PublishAnalyticsAsync later consults the routing field set here, not the
    /// options object.
    /// </summary>
    public QlmPublicClientHttp(HttpClient httpClient, PublicClientOptions options, IAnalyticsEmitter analyticsEmitter)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        if (options == null) throw new ArgumentNullException(nameof(options));
        _authenticator = options.Authenticator
            ?? throw new ArgumentException(
                "PublicClientOptions.Authenticator must be set (call UseEncryptionKey or UseManagedIdentity).",
                nameof(options));
        _analyticsEmitter = analyticsEmitter ?? throw new ArgumentNullException(nameof(analyticsEmitter));
        _analyticsRouting = options.AnalyticsRouting;
    }

    /// <summary>
    /// The success mapper keeps any RawServerResponse the server put in the body and falls back to
    /// the full raw response text only when that is null. It produces a copy through 'with' rather
    /// than changing the deserialised record.
    /// </summary>
    public Task<LicenseInfoResult> GetLicenseInfoAsync(string activationKey, CancellationToken ct = default)
        => SendReadEnvelopeAsync<LicenseInfoResult, LicenseInfoResult>(
            path: PathLicenseInfo,
            requestBody: new { ActivationKey = activationKey },
            onSuccess: (body, raw) => body with { RawServerResponse = body.RawServerResponse ?? raw },
            onServerError: (err, raw) => new LicenseInfoResult(false, null, err, raw),
            ct: ct);

    /// <summary>
    /// The request object goes straight to the serializer. A rejection below 500 comes back as a
    /// failure result carrying the error text, not as an exception.
    /// </summary>
    public Task<ServerValidateResult> ValidateLicenseOnServerAsync(ValidateLicenseRequest request, CancellationToken ct = default)
        => SendReadEnvelopeAsync<ServerValidateResult, ServerValidateResult>(
            path: PathLicenseValidateServer,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new ServerValidateResult(false, false, err),
            ct: ct);

    public Task<MaintenanceRenewalResult> GetMaintenanceRenewalDateAsync(string activationKey, CancellationToken ct = default)
        => SendReadEnvelopeAsync<MaintenanceRenewalResult, MaintenanceRenewalResult>(
            path: PathLicenseMaintenance,
            requestBody: new { ActivationKey = activationKey },
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new MaintenanceRenewalResult(false, null, err),
            ct: ct);

    public Task<SubscriptionExpiryResult> GetSubscriptionExpiryDateAsync(SubscriptionExpiryRequest request, CancellationToken ct = default)
        => SendReadEnvelopeAsync<SubscriptionExpiryResult, SubscriptionExpiryResult>(
            path: PathLicenseSubscription,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, raw) => new SubscriptionExpiryResult(false, null, err, raw),
            ct: ct);

    public Task<SeatListResult> ListSeatsAsync(string activationKey, CancellationToken ct = default)
        => SendReadEnvelopeAsync<SeatListResult, SeatListResult>(
            path: PathSeatList,
            requestBody: new { ActivationKey = activationKey },
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new SeatListResult(false, null, err),
            ct: ct);

    public Task<LatestVersionResult> GetLatestVersionAsync(LatestVersionRequest request, CancellationToken ct = default)
        => SendReadEnvelopeAsync<LatestVersionResult, LatestVersionResult>(
            path: PathVersionLatest,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, raw) => new LatestVersionResult(false, null, null, null, raw, err),
            ct: ct);

    public Task<EntitledVersionResult> GetEntitledVersionAsync(EntitledVersionRequest request, CancellationToken ct = default)
    {
        // This check is needed here, unlike in the sibling verbs, because request.ActivationKey is
        // read to attach the per-request activation-key context.
        if (request == null) throw new ArgumentNullException(nameof(request));
        return SendReadEnvelopeAsync<EntitledVersionResult, EntitledVersionResult>(
            path: PathVersionEntitled,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new EntitledVersionResult(false, null, null, err),
            ct: ct,
            activationKeyHeader: request.ActivationKey);
    }

    /// <summary>
    /// Activation verbs use the single-attempt pipeline, so a timeout or transport error surfaces
    /// at once as PublicClientHttpException instead of being retried.
    /// </summary>
    public Task<ActivateComputerResult> ActivateComputerBoundAsync(ActivateComputerRequest request, CancellationToken ct = default)
        => SendActivationEnvelopeAsync<ActivateComputerResult, ActivateComputerResult>(
            path: PathLicenseActivateComp,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, raw) => new ActivateComputerResult(false, null, raw, null, null, null, null, err),
            ct: ct);

    public Task<ActivateFloatingResult> ActivateFloatingAsync(ActivateFloatingRequest request, CancellationToken ct = default)
        => SendActivationEnvelopeAsync<ActivateFloatingResult, ActivateFloatingResult>(
            path: PathLicenseActivateFloat,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new ActivateFloatingResult(false, null, null, null, null, err),
            ct: ct);

    /// <summary>
    /// Goes through the activation pipeline, so it gets one 60s attempt and no retry.
    /// </summary>
    public Task<PublishFloatingLocationResult> PublishFloatingLicenseLocationAsync(string activationKey, string xmlPath, CancellationToken ct = default)
        => SendActivationEnvelopeAsync<PublishFloatingLocationResult, PublishFloatingLocationResult>(
            path: PathLicensePublishFloatingLocation,
            requestBody: new { ActivationKey = activationKey, XmlPath = xmlPath },
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new PublishFloatingLocationResult(false, null, err),
            ct: ct);

    public Task<SeatDeactivateResult> DeactivateSeatAsync(SeatDeactivateRequest request, CancellationToken ct = default)
        => SendActivationEnvelopeAsync<SeatDeactivateResult, SeatDeactivateResult>(
            path: PathSeatDeactivate,
            requestBody: request,
            onSuccess: (body, _) => body,
            onServerError: (err, _) => new SeatDeactivateResult(false, null, err),
            ct: ct);

    /// <summary>
    /// No HTTP request is made: the attributes are only handed to the injected emitter. With NoOp
    /// routing even that is skipped, and a completed task is returned.
    /// </summary>
    public Task PublishAnalyticsAsync(PublishAnalyticsRequest request, CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (_analyticsRouting == AnalyticsRouting.NoOp)
            return Task.CompletedTask;

        // Hash the request's identity fields so the emitted attributes do not carry the
        // plaintext activation key or computer id.
        var attributes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ActivationKey.sha256-8"] = Sha256First8(request.ActivationKey),
            ["ComputerID.sha256-8"]    = Sha256First8(request.ComputerId)
        };

        if (request.Attributes != null)
        {
            foreach (var kv in request.Attributes)
            {
                // Drop any caller-supplied attribute whose name matches (case-insensitive) one of
                // the identity fields, so no plaintext identity value leaks through the attributes.
                if (kv.Key.Equals("ActivationKey", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("ComputerID", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("ComputerKey", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Entries are merged with the indexer, not Add. A caller key equal (ordinally) to
                // one already present, including the hashed identity keys, replaces that entry
                // instead of throwing. Keys that differ only in case are kept as separate entries.
                attributes[kv.Key] = kv.Value;
            }
        }

        // The kind is fixed, so every event reaches the emitter under the same name and differs
        // only by its attributes.
        return _analyticsEmitter.EmitAsync("PublishAnalytics", attributes, ct);
    }

    /// <summary>
    /// Fixes the retrying read pipeline. It is the only route that forwards an activation-key
    /// header.
    /// </summary>
    private Task<TResult?> SendReadEnvelopeAsync<TBody, TResult>(
        string path,
        object requestBody,
        Func<TBody, string, TResult?> onSuccess,
        Func<string, string, TResult?> onServerError,
        CancellationToken ct,
        string? activationKeyHeader = null)
        where TBody : class
        => SendEnvelopeAsync(
            pipeline: ReadPipeline,
            path: path,
            requestBody: requestBody,
            onSuccess: onSuccess,
            onServerError: onServerError,
            ct: ct,
            activationKeyHeader: activationKeyHeader);

    /// <summary>
    /// Same as the read selector, but with the single-attempt 60s pipeline and no activation-key
    /// header.
    /// </summary>
    private Task<TResult?> SendActivationEnvelopeAsync<TBody, TResult>(
        string path,
        object requestBody,
        Func<TBody, string, TResult?> onSuccess,
        Func<string, string, TResult?> onServerError,
        CancellationToken ct)
        where TBody : class
        => SendEnvelopeAsync(
            pipeline: ActivationPipeline,
            path: path,
            requestBody: requestBody,
            onSuccess: onSuccess,
            onServerError: onServerError,
            ct: ct);

    /// <summary>
    /// Runs serialise, execute the pipeline, translate exceptions, then parse. Caller cancellation
    /// propagates as OperationCanceledException, because none of the catch clauses below match it.
    /// </summary>
    private async Task<TResult?> SendEnvelopeAsync<TBody, TResult>(
        IAsyncPolicy<HttpResponseMessage> pipeline,
        string path,
        object requestBody,
        Func<TBody, string, TResult?> onSuccess,
        Func<string, string, TResult?> onServerError,
        CancellationToken ct,
        string? activationKeyHeader = null)
        where TBody : class
    {
        // Serialise once, before the pipeline runs, so every attempt builds its request from the same payload.
        var json = JsonSerializer.Serialize(requestBody, JsonOptions);

        HttpResponseMessage response;
        try
        {
            // pollyCt, not ct, goes to the authenticator and SendAsync so the timeout policy can
            // cancel an in-flight attempt. It is linked to the caller's token as well.
            response = await pipeline.ExecuteAsync(async (pollyCt) =>
            {
                // Rebuilt inside the lambda because an HttpRequestMessage cannot be sent twice.
                // Each retry needs a fresh message with authentication applied again.
                var req = BuildJsonRequest(path, json, activationKeyHeader);
                // Identification-only verbs do not authenticate.
                if (!ZenratorPublicTierA.IsIdentificationOnly(path))
                {
                    await _authenticator.AuthenticateAsync(req, pollyCt).ConfigureAwait(false);
                }
                // ResponseHeadersRead returns once the headers arrive and leaves the body on the
                // connection until ParseEnvelopeAsync reads it. On the read pipeline, a 5xx or 408
                // result or a thrown HttpRequestException triggers another attempt. After the
                // third retry, the last response or exception comes out of the pipeline.
                return await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, pollyCt)
                                        .ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        }
        catch (PublicClientHttpException)
        {
            // Must come first: PublicClientHttpException derives from HttpRequestException, so the
            // next clause would otherwise wrap it a second time.
            throw;
        }
        catch (HttpRequestException ex)
        {
            // On the read pipeline this is reached only after the retries are used up; on the
            // activation pipeline the first failure lands here.
            throw new PublicClientHttpException("Transport failure during request.", ex);
        }
        catch (TimeoutRejectedException ex)
        {
            // Thrown by the timeout policy when one attempt exceeds 30s (read) or 60s
            // (activation). The pessimistic strategy raises it at the deadline even if the
            // delegate has not yet observed cancellation.
            throw new PublicClientHttpException("Per-attempt timeout exceeded.", ex);
        }

        try
        {
            return await ParseEnvelopeAsync(response, onSuccess, onServerError, ct).ConfigureAwait(false);
        }
        finally
        {
            // Releases the connection held open by ResponseHeadersRead, whether parsing returned a
            // result or threw.
            response.Dispose();
        }
    }

    private static HttpRequestMessage BuildJsonRequest(string path, string json, string? activationKeyHeader = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        // Null and empty both mean no context. A non-empty key attaches a LicensedRequestContext
        // whose second value is empty.
        if (!string.IsNullOrEmpty(activationKeyHeader))
        {
            LicensedRequestContext.Attach(req, new LicensedRequestContext(activationKeyHeader, string.Empty));
        }

        return req;
    }

    /// <summary>
    /// Checks in this order: 429, then 401/403, then any 5xx, then other non-2xx codes, then the
    /// body. Example: a 404 with body 'not found' yields onServerError("Server rejected request
    /// (HTTP 404): not found", "not found"). A 503 throws with StatusCode 503 and the full body in
    /// RawResponseBody.
    /// </summary>
    private static async Task<TResult?> ParseEnvelopeAsync<TBody, TResult>(
        HttpResponseMessage response,
        Func<TBody, string, TResult?> onSuccess,
        Func<string, string, TResult?> onServerError,
        CancellationToken ct)
        where TBody : class
    {
        // The body is read before any status check, so soft failures and thrown exceptions can
        // both carry the raw text.
        var rawBody = await ReadBodyAsync(response, ct).ConfigureAwait(false);

        // 429 is not among the transient codes the read retry handles, so the first 429 lands here
        // and is reported as a soft failure.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // The Retry-After header holds either a delay in seconds or an HTTP date, whichever
            // the server sent, and is appended as is.
            var retryAfter = response.Headers.RetryAfter?.ToString();
            var detail = retryAfter != null
                ? $"Rate limited (HTTP 429). Retry-After: {retryAfter}"
                : "Rate limited (HTTP 429).";
            return onServerError(detail, rawBody);
        }

        // Credential rejection throws instead of returning a failure result, so callers can tell
        // it apart through StatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new PublicClientHttpException(
                $"Auth rejected by server (HTTP {(int)response.StatusCode}).",
                response.StatusCode, rawBody);
        }

        // For read verbs this is the last 5xx response left after the retries. The message keeps
        // 256 characters of body, while RawResponseBody keeps all of it.
        if ((int)response.StatusCode >= 500)
        {
            throw new PublicClientHttpException(
                $"Server error (HTTP {(int)response.StatusCode}). Body: {Truncate(rawBody, 256)}",
                response.StatusCode, rawBody);
        }
        // Remaining non-success codes, such as 400, 404 or 408, are soft failures passed to the
        // verb's onServerError.
        if (!response.IsSuccessStatusCode)
        {
            return onServerError($"Server rejected request (HTTP {(int)response.StatusCode}): {Truncate(rawBody, 256)}", rawBody);
        }

        TBody? body;
        try
        {
            body = JsonSerializer.Deserialize<TBody>(rawBody, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new PublicClientHttpException("Failed to parse response JSON. Body: " + Truncate(rawBody, 256),
                ex, response.StatusCode, rawBody);
        }

        // A body of literal JSON null deserialises without error to null. It is rejected here so
        // that onSuccess never receives null.
        if (body == null)
        {
            throw new PublicClientHttpException("Response JSON deserialised to null. Treating as transport-class failure.",
                response.StatusCode, rawBody);
        }

        // The raw text is passed along with the parsed body so mappers such as the license-info
        // one can keep it.
        return onSuccess(body, rawBody);
    }

    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Missing content yields an empty string, so Truncate and the error messages never receive
        // null.
        if (response.Content == null) return string.Empty;
        // netstandard2.0: HttpContent.ReadAsStringAsync does not accept a CancellationToken.
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Example with max 256: a 300-character body becomes its first 256 characters plus an
    /// ellipsis, 257 in all; a 256-character body comes back unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

    /// <summary>
    /// Returns the first 4 bytes of the SHA-256 of the UTF-8 input as 8 lowercase hex characters.
    /// Null is hashed as the empty string, so null and empty inputs give the same value.
    /// </summary>
    private static string Sha256First8(string input)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
        var sb = new StringBuilder(8);
        // Four bytes at two hex digits each fill exactly the 8 characters reserved above.
        for (var i = 0; i < 4; i++)
        {
            sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Drains the body without a cancellation token, then disposes the response even if reading
    /// throws.
    /// </summary>
    internal static async Task ReadAllAndDispose(HttpResponseMessage response)
    {
        using (response)
        {
            await ReadBodyAsync(response, CancellationToken.None).ConfigureAwait(false);
        }
    }
}

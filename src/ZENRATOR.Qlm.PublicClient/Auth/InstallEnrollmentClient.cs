using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZENRATOR.Qlm.PublicClient.Transport;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// The lic-v1 enrollment client — the client-driven <c>POST {base}/v27/public/handshakes/enroll</c>
    /// operation. It generates a fresh local 32-byte seed, POSTs it with the install identity and
    /// establishing company, and parses the server's response into a structured
    /// <see cref="EnrollmentOutcome"/>: a <c>201</c> carries an <c>enrollAck</c> (and the
    /// materialised <see cref="InstallCredential"/>); a rejection is a failed outcome whose
    /// <c>code</c> is parsed from the problem body.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Failure mapping</b>: <c>201</c> is success; <c>400</c>, <c>403</c>, <c>409</c>,
    /// <c>429</c>, <c>503</c>, and any response whose body carries a <c>code</c> are mapped to an
    /// <see cref="EnrollmentOutcome.Failure(string?, int, TimeSpan?)"/> carrying the parsed code,
    /// the status, and the <c>Retry-After</c> back-off when present; any other status is thrown
    /// as a <see cref="PublicClientHttpException"/>. A transport-level
    /// <see cref="HttpRequestException"/> while sending is normalised to
    /// <see cref="PublicClientHttpException"/>.
    /// </para>
    /// </remarks>
    public sealed class InstallEnrollmentClient : IInstallEnrollmentClient
    {
        internal const string EnrollPath = "/v27/public/handshakes/enroll";

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Lic-v1 enroll-request wire model: <c>seed</c> is LOWERCASE 64-hex of the 32 seed
        /// bytes; <c>company</c> is the wire word; the three optional values
        /// (<c>activationKey</c>, <c>computerKey</c>, the intake-label <c>app</c>) are transmitted
        /// only when they hold data.
        /// </summary>
        private sealed class EnrollWire
        {
            public string InstallId { get; set; } = string.Empty;

            /// <summary>
            /// Serialised as "seedHex" by the web naming policy; 32 seed bytes give 64 characters.
            /// </summary>
            public string SeedHex { get; set; } = string.Empty;

            public string Company { get; set; } = string.Empty;

            public string? ActivationKey { get; set; }

            public string? ComputerKey { get; set; }

            [JsonPropertyName("app")]
            public string? App { get; set; }
        }

        /// <summary>
        /// Lic-v1 success body (<c>enrollAck</c>). Read only on 201; only the fields the library
        /// consumes are deserialised.
        /// </summary>
        private sealed class EnrollAck
        {
            public string InstallId { get; set; } = string.Empty;

            public DateTime RegisteredAtUtc { get; set; }

            public bool WasExisting { get; set; }

            public bool SeedRotated { get; set; }

            public bool LicenseBound { get; set; }
        }

        /// <summary>
        /// Problem body used for lic-v1 error responses where the server sent a structured JSON
        /// body. Only <c>code</c> is consumed; <c>message</c> is retained for diagnostics.
        /// </summary>
        private sealed class EnrollError
        {
            public string? Code { get; set; }

            public string? Message { get; set; }
        }

        // JsonOptions: web defaults (camelCase, case-insensitive property matching); omit null
        // optional fields.
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(
            JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallEnrollmentClient"/> class.
        /// </summary>
        /// <param name="httpClient">
        /// The configured HTTP client whose <see cref="HttpClient.BaseAddress"/> is the consumer
        /// target.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="httpClient"/> is null.
        /// </exception>
        public InstallEnrollmentClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <inheritdoc />
        public async Task<EnrollmentOutcome> EnrollAsync(
            EnrollmentRequest request,
            CancellationToken ct)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Generate the install's own seed client-side.
            byte[] seedBytes = new byte[32];
            // Every call makes a fresh seed, so a repeated enrollment sends a different seed each
            // time. Only the seed of the call that got 201 becomes the credential.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(seedBytes);
            }

            // SeedHex MUST be LOWERCASE.
            string seedHex = HexLower(seedBytes);

            // Body serialization errors are programmer bugs that should propagate directly rather
            // than being wrapped in the transport exception type.
            string requestJson = JsonSerializer.Serialize(
                new EnrollWire
                {
                    InstallId = request.InstallId,
                    SeedHex = seedHex,
                    Company = request.Company.ToWire(),

                    // Optional credentials: send neither unless they hold data.
                    ActivationKey = string.IsNullOrEmpty(request.ActivationKey) ? null : request.ActivationKey,
                    ComputerKey = string.IsNullOrEmpty(request.ComputerKey) ? null : request.ComputerKey,

                    // Optional intake label: sent only when non-empty — an empty value would
                    // suppress the server's default intake label.
                    App = string.IsNullOrEmpty(request.App) ? null : request.App
                },
                JsonOptions);

            // Declared outside the try because the request message and its content are disposed
            // when that block ends, while the response is used afterwards.
            HttpResponseMessage response;
            try
            {
                using StringContent content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, EnrollPath)
                {
                    Content = content
                };

                // Only HttpRequestException is wrapped. Cancellation and timeout exceptions reach
                // the caller unchanged.
                response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new PublicClientHttpException("Transport failure during enrollment.", ex);
            }

            // Disposing the HttpResponseMessage disposes the body as well.
            using (response)
            {
                // The body is read before branching on status so that both the success path and
                // the failure path can attach it to exceptions.
                string rawResponse = await ReadBodyAsync(response, ct).ConfigureAwait(false);
                // Only the delta form of Retry-After is kept; a date-form header yields null.
                TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;

                if (response.StatusCode == HttpStatusCode.Created)
                {
                    EnrollAck? ack;
                    try
                    {
                        ack = JsonSerializer.Deserialize<EnrollAck>(rawResponse, JsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        throw new PublicClientHttpException(
                            "Failed to parse enrollment response JSON.",
                            ex,
                            response.StatusCode,
                            rawResponse);
                    }

                    // A body of the JSON literal null deserialises to null without throwing, so it
                    // is checked here.
                    if (ack is null)
                    {
                        throw new PublicClientHttpException(
                            "Enrollment response deserialised to null.",
                            response.StatusCode,
                            rawResponse);
                    }

                    // The credential pairs the requested install id with the locally generated
                    // seed. The acknowledgement contributes only the flags and the registration
                    // time.
                    InstallCredential credential = new InstallCredential(request.InstallId, seedBytes);
                    return EnrollmentOutcome.Success(
                        credential,
                        ack.WasExisting,
                        ack.SeedRotated,
                        ack.LicenseBound,
                        ack.RegisteredAtUtc);
                }

                // A non-201 status is reported as a FAILED OUTCOME when the problem body carries a
                // code or the status is one of the known rejection statuses; anything else is
                // thrown as a transport exception.
                string? failureCode = TryReadCode(rawResponse);

                // A code in the body turns any status into a failed outcome. For example, a 500
                // with {"code":"x"} returns Failure, while a 500 without a code throws.
                if (failureCode is not null
                    || response.StatusCode == HttpStatusCode.BadRequest
                    || response.StatusCode == HttpStatusCode.Forbidden
                    || response.StatusCode == HttpStatusCode.Conflict
                    || response.StatusCode == HttpStatusCode.TooManyRequests
                    || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // failureCode is null when one of the listed statuses arrives without a
                    // parsable code.
                    return EnrollmentOutcome.Failure(failureCode, (int)response.StatusCode, retryAfter);
                }

                throw new PublicClientHttpException(
                    $"Enrollment rejected (HTTP {(int)response.StatusCode}).",
                    response.StatusCode,
                    rawResponse);
            }
        }

        private static async Task<string> ReadBodyAsync(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            // A missing body becomes an empty string, which TryReadCode maps to a null code.
            if (response.Content is null)
            {
                return string.Empty;
            }

            // netstandard2.0 exposes only the CancellationToken-less overload.
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Best-effort parse of a lic-v1 problem body's <c>code</c> member, returning null when the
        /// body is not JSON or carries no code. Parse failures are swallowed here because the
        /// caller branches on the status, not on a body parse — a null code is still a meaningful
        /// failed outcome.
        /// </summary>
        private static string? TryReadCode(string raw)
        {
            // Short-circuits empty and whitespace bodies, which are common on rejections and are
            // not JSON.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                EnrollError? error = JsonSerializer.Deserialize<EnrollError>(raw, JsonOptions);
                // Both a body of null and {} end up here with no code and return null.
                return string.IsNullOrEmpty(error?.Code) ? null : error!.Code;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string HexLower(byte[] bytes)
        {
            // Two characters per byte, high nibble first. For example, 0x3A becomes "3a".
            char[] chars = new char[bytes.Length * 2];
            const string Hex = "0123456789abcdef";
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = Hex[bytes[i] >> 4];
                chars[i * 2 + 1] = Hex[bytes[i] & 0x0F];
            }

            return new string(chars);
        }
    }
}

/*
 * Signs outgoing licence-server requests with a per-install secret. AuthenticateAsync fetches the
 * credential from the seed source and hashes the request body. It then builds a canonical string
 * from method, path, timestamp and body hash, and stamps the install id, timestamp and hex HMAC as
 * headers. The clock comes from the options, so tests can fix the timestamp.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>Options of <see cref="LicensingHmacAuthenticator"/>.</summary>
    public sealed class LicensingHmacOptions
    {
        /// <summary>The clock the signature timestamp is read from.</summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Signs each request with the install seed: stamps the install id, a unix timestamp and a
    /// lowercase hex HMAC-SHA256, keyed by the 32 seed bytes, over
    /// <c>METHOD\nPATH\nTIMESTAMP\nSHA256(body)</c>. Earlier copies of the three headers are
    /// replaced, since retries replay the same request.
    /// </summary>
    public sealed class LicensingHmacAuthenticator : ITransportAuthenticator
    {
        public const string InstallIdHeaderName = "X-ZENRATOR-Install-Id";
        public const string TimestampHeaderName = "X-ZENRATOR-Timestamp";
        public const string SignatureHeaderName = "X-ZENRATOR-Signature";

        private readonly IInstallSeedSource _seedSource;
        private readonly LicensingHmacOptions _options;

        public LicensingHmacAuthenticator(IInstallSeedSource seedSource, LicensingHmacOptions? options = null)
        {
            _seedSource = seedSource ?? throw new ArgumentNullException(nameof(seedSource));
            _options = options ?? new LicensingHmacOptions();
        }

        /// <inheritdoc />
        public async Task<HttpRequestMessage> AuthenticateAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request is null) throw new ArgumentNullException(nameof(request));

            // The credential is fetched on every call, so each signature uses whatever seed the
            // source returns at that moment.
            InstallCredential credential = await _seedSource.GetAsync(ct).ConfigureAwait(false);
            // A request with no content hashes as zero bytes, the same as an empty body.
            byte[] body = request.Content is null
                ? Array.Empty<byte>()
                : await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // The timestamp is whole seconds since the Unix epoch, written with invariant-culture
            // digits.
            string timestamp = _options.Clock().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // An absolute URI contributes only its AbsolutePath, without host or query, so a
            // request to path /a/b with ?x=1 signs /a/b. A relative URI goes in exactly as
            // written, query included.
            string canonical = string.Join("\n",
                request.Method.Method,
                request.RequestUri is { IsAbsoluteUri: true } uri ? uri.AbsolutePath : request.RequestUri?.OriginalString ?? string.Empty,
                timestamp,
                Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());
            string signature = Convert.ToHexString(
                HMACSHA256.HashData(credential.SeedBytes, Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();

            foreach (var (name, value) in new[]
                     {
                         (InstallIdHeaderName, credential.InstallId),
                         (TimestampHeaderName, timestamp),
                         (SignatureHeaderName, signature),
                     })
            {
                // Removing before adding keeps exactly one copy of each header when a retried
                // request is signed again with a fresh timestamp.
                request.Headers.Remove(name);
                request.Headers.Add(name, value);
            }

            return request;
        }
    }
}

using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Authenticator that computes a 128-character uppercase hex SHA-512 digest over the
    /// configured key concatenated with today's UTC date in <c>yyyyMMdd</c> form, then stamps the
    /// digest as the <c>EncryptionKey</c> request header.
    /// </summary>
    public sealed class EncryptionKeyAuthenticator : ITransportAuthenticator
    {
        private readonly string _encryptionKey;
        private readonly Func<DateTime> _utcNow;

        /// <summary>
        /// Initializes a new instance of the <see cref="EncryptionKeyAuthenticator"/> class.
        /// </summary>
        /// <param name="encryptionKey">
        /// The configured key. Must be a non-empty, non-whitespace string.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="encryptionKey"/> is null, empty, or whitespace.
        /// </exception>
        public EncryptionKeyAuthenticator(string encryptionKey)
            : this(encryptionKey, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Internal seam used to inject a deterministic <c>UtcNow</c>. Not exposed on the public
        /// surface; production callers go through the single-arg constructor above.
        /// </summary>
        internal EncryptionKeyAuthenticator(string encryptionKey, Func<DateTime> utcNowProvider)
        {
            // Whitespace-only keys are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(encryptionKey))
            {
                throw new ArgumentException(
                    "Encryption key must be a non-empty string.",
                    nameof(encryptionKey));
            }

            _encryptionKey = encryptionKey;
            _utcNow = utcNowProvider ?? throw new ArgumentNullException(nameof(utcNowProvider));
        }

        /// <inheritdoc />
        public Task<HttpRequestMessage> AuthenticateAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The day stamp is taken at stamping time, so a request replayed through a retry
            // handler is re-stamped with the current UTC day. Invariant culture keeps the 8-digit
            // yyyyMMdd form independent of the thread culture.
            var datePart = _utcNow().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Key and day stamp are joined with no separator, so the digest changes at UTC
            // midnight, not local midnight.
            var digest = ComputeSha512Hex(_encryptionKey + datePart);

            // Remove any pre-existing header before adding to satisfy "exactly one" invariant when
            // the same HttpRequestMessage is replayed through a retry handler.
            request.Headers.Remove("EncryptionKey");
            request.Headers.Add("EncryptionKey", digest);

            return Task.FromResult(request);
        }

        internal static string ComputeSha512Hex(string input)
        {
            using var sha512 = System.Security.Cryptography.SHA512.Create();
            // UTF-8 bytes of the combined string are hashed, so non-ASCII key characters hash as
            // their multi-byte encodings.
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha512.ComputeHash(bytes);

            // A 64-byte SHA-512 hash gives 128 characters. "X2" keeps leading zeros, so byte 0x0A
            // becomes "0A", not "A".
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                builder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}

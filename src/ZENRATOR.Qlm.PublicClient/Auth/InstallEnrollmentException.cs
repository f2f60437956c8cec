using System;
using ZENRATOR.Qlm.PublicClient.Transport;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Thrown when an enrollment attempt cannot produce a seed: the server rejected the attempt,
    /// or the circuit breaker is holding off a new attempt after a recent failure. Carries the
    /// parsed lic-v1 failure code and status when one is available, so a caller can record a
    /// precise reason and surface it to an operator.
    /// </summary>
    /// <remarks>
    /// Transport <see cref="System.Net.Http.HttpRequestException"/> instances are normalised by
    /// <see cref="InstallEnrollmentClient"/> into <see cref="PublicClientHttpException"/> (the
    /// package's transport failure type) rather than this type.
    /// </remarks>
    public class InstallEnrollmentException : InvalidOperationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallEnrollmentException"/> class
        /// carrying enrollment metadata for observability.
        /// </summary>
        /// <param name="message">The human-readable failure reason.</param>
        /// <param name="failureCode">
        /// The lic-v1 error <c>code</c> parsed from the response, or null when the body carried
        /// none.
        /// </param>
        /// <param name="statusCode">The HTTP status returned by the server.</param>
        public InstallEnrollmentException(
            string message,
            string? failureCode,
            int statusCode)
            : base(message)
        {
            // This type derives from InvalidOperationException, so a catch for
            // InvalidOperationException also catches these along with the subclass
            // QlmSeatRequiredException.
            FailureCode = failureCode;
            // A status of 0 means no response was received. The breaker caches that value after a
            // transport failure and re-throws it during the cooldown.
            StatusCode = statusCode;
        }

        /// <summary>
        /// Gets the lic-v1 error <c>code</c> parsed from the response, or null when the server did
        /// not return a recognisable code (e.g. a transport failure before any response).
        /// </summary>
        public string? FailureCode { get; }

        /// <summary>
        /// Gets the HTTP status code returned by the server, or <c>0</c> when the attempt failed
        /// before any response was received.
        /// </summary>
        public int StatusCode { get; }
    }
}

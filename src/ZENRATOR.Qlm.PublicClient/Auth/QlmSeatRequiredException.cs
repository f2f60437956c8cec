using System.Net;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Thrown when lic-v1 enrollment is rejected with <c>403 ENROLL_QLM_SEAT_REQUIRED</c>: the
    /// machine is not (or no longer) activated against a seat. This is the client-onboarding
    /// prerequisite, expected to clear once the machine is activated in QLM, so consumers can
    /// show an "activate this machine in QLM" prompt instead of treating it as a generic
    /// <see cref="InstallEnrollmentException"/>.
    /// </summary>
    /// <remarks>
    /// Surfaces from both the initial enrollment (<c>POST /v27/public/handshakes/enroll</c>)
    /// and the <c>409</c> resume POST, and during the circuit-breaker cooldown that follows them.
    /// </remarks>
    public sealed class QlmSeatRequiredException : InstallEnrollmentException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QlmSeatRequiredException"/> class carrying
        /// the lic-v1 <c>ENROLL_QLM_SEAT_REQUIRED</c> code and <c>403</c> status.
        /// </summary>
        /// <param name="message">The human-readable prompt (must state the activation remediation).</param>
        public QlmSeatRequiredException(string message)
            : base(message, "ENROLL_QLM_SEAT_REQUIRED", (int)HttpStatusCode.Forbidden)
        {
        }
    }
}

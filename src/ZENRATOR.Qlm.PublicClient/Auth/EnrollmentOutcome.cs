using System;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// The result of one client-driven lic-v1 enrollment attempt (<c>POST {base}/v27/public/handshakes/enroll</c>).
    /// A <c>201 Created</c> result exposes the fresh <see cref="Credential"/>; a rejected attempt
    /// is reported as a failed outcome with the parsed <see cref="FailureCode"/> and
    /// <see cref="StatusCode"/> so the caller can branch on them without parsing bodies.
    /// Transport-level errors and responses the client cannot classify instead surface as
    /// <see cref="ZENRATOR.Qlm.PublicClient.Transport.PublicClientHttpException"/>.
    /// </summary>
    public sealed class EnrollmentOutcome
    {
        /// <summary>
        /// The constructor is private, so outcomes come only from Success, which always sets status
        /// 201, and Failure, which never carries a credential.
        /// </summary>
        private EnrollmentOutcome(
            bool succeeded,
            InstallCredential? credential,
            bool wasExisting,
            bool seedRotated,
            bool licenseBound,
            DateTime registeredAtUtc,
            string? failureCode,
            int statusCode,
            TimeSpan? retryAfter)
        {
            Succeeded = succeeded;
            Credential = credential;
            WasExisting = wasExisting;
            SeedRotated = seedRotated;
            LicenseBound = licenseBound;
            // On failure this is default(DateTime), DateTime.MinValue, so it must not be read
            // unless Succeeded is true.
            RegisteredAtUtc = registeredAtUtc;
            // RequiresQlmSeat compares this code with ordinal, case-sensitive equality, so a code
            // in other casing does not count as the seat prerequisite.
            FailureCode = failureCode;
            StatusCode = statusCode;
            // Set only through Failure. A successful outcome always has null here.
            RetryAfter = retryAfter;
        }

        /// <summary>Whether the server created the enrollment row (<c>HTTP 201</c>).</summary>
        public bool Succeeded { get; }

        /// <summary>The install credential this client just generated, on success; null otherwise.</summary>
        public InstallCredential? Credential { get; }

        /// <summary>
        /// On a 201: whether the row pre-existed. False on every failure path.
        /// </summary>
        public bool WasExisting { get; }

        /// <summary>
        /// On a 201: whether the supplied seed differed from the stored one and rotated. False on
        /// every failure path.
        /// </summary>
        public bool SeedRotated { get; }

        /// <summary>
        /// On a 201: whether the row is bound to a license. False on failure.
        /// </summary>
        public bool LicenseBound { get; }

        /// <summary>
        /// On a 201: the server-stamped row-creation instant (UTC). Meaningless on failure.
        /// </summary>
        public DateTime RegisteredAtUtc { get; }

        /// <summary>
        /// The parsed lic-v1 error <c>code</c> on a failed outcome, or null when the body carried
        /// no recognisable code.
        /// </summary>
        public string? FailureCode { get; }

        /// <summary>
        /// The HTTP status code (<c>201</c> for success, or the rejection status otherwise).
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// The <c>Retry-After</c> back-off returned alongside a failure, or null.
        /// </summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>
        /// <c>true</c> when the failure is the client-onboarding prerequisite
        /// (<c>403 ENROLL_QLM_SEAT_REQUIRED</c>). Callers should surface an activation prompt
        /// rather than retry immediately.
        /// </summary>
        public bool RequiresQlmSeat => StatusCode == 403 && FailureCode == "ENROLL_QLM_SEAT_REQUIRED";

        /// <summary>Builds a successful outcome (<c>201 Created</c>).</summary>
        internal static EnrollmentOutcome Success(
            InstallCredential credential,
            bool wasExisting,
            bool seedRotated,
            bool licenseBound,
            DateTime registeredAtUtc) =>
            new EnrollmentOutcome(
                succeeded: true,
                credential: credential,
                wasExisting: wasExisting,
                seedRotated: seedRotated,
                licenseBound: licenseBound,
                registeredAtUtc: registeredAtUtc,
                failureCode: null,
                statusCode: 201,
                retryAfter: null);

        /// <summary>Builds a failed outcome carrying the parsed code, status, and optional back-off.</summary>
        internal static EnrollmentOutcome Failure(
            string? failureCode,
            int statusCode,
            TimeSpan? retryAfter) =>
            new EnrollmentOutcome(
                succeeded: false,
                credential: null,
                wasExisting: false,
                seedRotated: false,
                licenseBound: false,
                registeredAtUtc: default,
                failureCode: failureCode,
                statusCode: statusCode,
                retryAfter: retryAfter);
    }
}

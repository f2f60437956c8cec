using System;
using System.Threading;
using System.Threading.Tasks;
using ZENRATOR.Qlm.PublicClient.Transport;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// An <see cref="IInstallSeedSource"/> decorator that enrolls on a miss: the first
    /// <see cref="GetAsync"/> for an install with no stored seed enrolls through the inner
    /// <see cref="IInstallEnrollmentClient"/> (<c>POST {base}/v27/public/handshakes/enroll</c>)
    /// and persists the returned credential to the inner <see cref="IInstallSeedStore"/>, so
    /// later calls are served locally without contacting the server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>A 409 conflict resumes once.</b> When the source was built with a kind-aware request
    /// factory, a <c>409</c> triggers one further POST requested as
    /// <see cref="EnrollmentAttemptKind.ResumeWithTriple"/>; the legacy construction cannot
    /// resume and treats the conflict as terminal.
    /// </para>
    /// <para>
    /// <b>A 403 is the seat prerequisite.</b> <c>403 ENROLL_QLM_SEAT_REQUIRED</c> surfaces as a
    /// <see cref="QlmSeatRequiredException"/> so the consumer can prompt for activation in QLM.
    /// </para>
    /// <para>
    /// <b>Failures trip a circuit breaker.</b> Every failed enrollment and every transport
    /// exception opens a cooldown (a <c>429</c>'s <c>Retry-After</c> when present, otherwise
    /// <see cref="EnrollOnMissOptions.DefaultCooldown"/>); until it elapses
    /// <see cref="GetAsync"/> throws the cached rejection without contacting the server. A stored
    /// or freshly persisted seed clears the breaker.
    /// </para>
    /// <para>
    /// <b>Concurrent readers share one attempt.</b> The first <see cref="GetAsync"/> that finds no
    /// local seed enrolls inside a caller-level critical region; concurrent callers wait for that
    /// attempt, re-read the local store when it resolves, and enroll only if it still misses. This
    /// prevents duplicate enrollment POSTs from a cold warm-up fan-out.
    /// </para>
    /// </remarks>
    public sealed class EnrollOnMissInstallSeedSource : IInstallSeedSource
    {
        private readonly IInstallSeedStore _store;
        private readonly IInstallEnrollmentClient _enrollmentClient;
        private readonly Func<EnrollmentAttemptKind, CancellationToken, Task<EnrollmentRequest>> _requestFactory;
        private readonly EnrollOnMissOptions _options;
        /// <summary>
        /// False only for the kindless-factory construction. It decides whether a 409 is answered
        /// with a resume POST or treated as terminal.
        /// </summary>
        private readonly bool _supportsResume;

        // --- Circuit breaker (trip-model; guarded by _breakerLock) --------------------------------
        // Closed: CooldownUntil == null. A trip opens the cooldown to now + <delay>; further
        // enrollment attempts throw the last rejection until the cooldown elapses; any success
        // closes the breaker again.
        private readonly object _breakerLock = new object();
        /// <summary>
        /// Null means closed. It is read and written only under _breakerLock, together with the two
        /// fields below, so a reader never sees a deadline paired with another trip's code.
        /// </summary>
        private DateTimeOffset? _cooldownUntil;
        private string? _lastFailureCode;
        private int _lastStatusCode;

        // Caller-level coalescing for the cold first-run slot: one enrollment attempt at a time.
        private readonly SemaphoreSlim _enrollGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Initializes a new instance of the <see cref="EnrollOnMissInstallSeedSource"/> class.
        /// </summary>
        /// <param name="store">
        /// The inner install-credential store this decorator reads from and writes to.
        /// </param>
        /// <param name="enrollmentClient">
        /// The client that performs the actual lic-v1 enrollment POST and parses the server's
        /// response into an <see cref="EnrollmentOutcome"/>.
        /// </param>
        /// <param name="requestFactory">
        /// Produces the consumer-controlled <see cref="EnrollmentRequest"/> for each enroll POST.
        /// It is invoked with <see cref="EnrollmentAttemptKind.Initial"/> for the first POST and,
        /// after a <c>409</c> conflict, with <see cref="EnrollmentAttemptKind.ResumeWithTriple"/>
        /// for the resume POST.
        /// </param>
        /// <param name="options">
        /// Optional backstop configuration (circuit-breaker cooldown delay and clock). Defaults to
        /// a five-minute cooldown on the real wall clock when null.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="store"/>, <paramref name="enrollmentClient"/>, or
        /// <paramref name="requestFactory"/> is null.
        /// </exception>
        public EnrollOnMissInstallSeedSource(
            IInstallSeedStore store,
            IInstallEnrollmentClient enrollmentClient,
            Func<EnrollmentAttemptKind, CancellationToken, Task<EnrollmentRequest>> requestFactory,
            EnrollOnMissOptions? options = null)
            : this(store, enrollmentClient, requestFactory, options, supportsResume: true)
        {
        }

        // The legacy constructor's request factory cannot receive the attempt kind, so it cannot
        // supply a resume request. Mark the legacy construction explicitly NON-resume-capable: a
        // 409 then is terminal instead of issuing a resume POST.
        /// <summary>
        /// Initializes a new instance of the <see cref="EnrollOnMissInstallSeedSource"/> class
        /// without a caller-supplied options bundle. Resume is DISABLED on this construction: a
        /// <c>409</c> conflict is terminal rather than issuing a resume POST, because a request
        /// factory with no <see cref="EnrollmentAttemptKind"/> parameter cannot tell a resume
        /// attempt from the initial one.
        /// </summary>
        /// <param name="store">Same role as in the four-argument constructor.</param>
        /// <param name="enrollmentClient">Same role as in the four-argument constructor.</param>
        /// <param name="requestFactory">
        /// Same role as in the four-argument constructor, minus its
        /// <see cref="EnrollmentAttemptKind"/> parameter.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="store"/>, <paramref name="enrollmentClient"/>, or
        /// <paramref name="requestFactory"/> is null.
        /// </exception>
        public EnrollOnMissInstallSeedSource(
            IInstallSeedStore store,
            IInstallEnrollmentClient enrollmentClient,
            Func<CancellationToken, Task<EnrollmentRequest>> requestFactory)
            : this(store, enrollmentClient, Adapt(requestFactory ?? throw new ArgumentNullException(nameof(requestFactory))),
                  null, supportsResume: false)
        {
        }

        private EnrollOnMissInstallSeedSource(
            IInstallSeedStore store,
            IInstallEnrollmentClient enrollmentClient,
            Func<EnrollmentAttemptKind, CancellationToken, Task<EnrollmentRequest>> requestFactory,
            EnrollOnMissOptions? options,
            bool supportsResume)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _enrollmentClient = enrollmentClient ?? throw new ArgumentNullException(nameof(enrollmentClient));
            _requestFactory = requestFactory ?? throw new ArgumentNullException(nameof(requestFactory));
            _options = options ?? new EnrollOnMissOptions();
            _supportsResume = supportsResume;
        }

        /// <inheritdoc />
        public async Task<InstallCredential> GetAsync(CancellationToken ct)
        {
            // The first read happens outside the gate, so callers that already have a stored seed
            // never touch the semaphore.
            InstallCredential? stored = await _store.TryReadAsync(ct).ConfigureAwait(false);
            if (stored is not null)
            {
                // A seed is already in hand (e.g. a prior run): clear any stale breaker and serve
                // it without contacting the server.
                ClearBreaker();
                return stored;
            }

            // Circuit breaker: honour an active cooldown (e.g. a prior 429 Retry-After back-off, a
            // 403/5xx/transport failure) by throwing the cached rejection without hammering the
            // server.
            ThrowIfInCooldown();

            // Concurrent first-run readers wait for one coalesced enrollment attempt and re-read
            // the store when it resolves.
            await _enrollGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // This re-read is what coalesces concurrent callers. A waiter that enters after a
                // successful attempt finds the seed that attempt saved and never POSTs.
                stored = await _store.TryReadAsync(ct).ConfigureAwait(false);
                if (stored is not null)
                {
                    ClearBreaker();
                    return stored;
                }

                // Checked again under the gate because the attempt this caller waited on may have
                // tripped the breaker. Without this, every queued waiter would POST in turn after
                // a failure.
                ThrowIfInCooldown();
                return await EnrollWithBreakerAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Released only after a successful wait. If WaitAsync is cancelled, it throws
                // before the try, so the gate is never released without being held.
                _enrollGate.Release();
            }
        }

        /// <summary>
        /// Performs the actual lic-v1 enrollment, updating the circuit breaker from the outcome and
        /// persisting the credential on a 201.
        /// </summary>
        private async Task<InstallCredential> EnrollWithBreakerAsync(CancellationToken ct)
        {
            // Attempt 1 — the initial enrollment.
            EnrollmentRequest request = await InvokeFactoryAsync(EnrollmentAttemptKind.Initial, ct).ConfigureAwait(false);
            EnrollmentOutcome outcome = await EnrollGuardedAsync(request, ct).ConfigureAwait(false);

            // Both checks are needed. A succeeded outcome with no credential falls through to the
            // generic failure path below and trips the breaker with its status.
            if (outcome.Succeeded && outcome.Credential is not null)
            {
                return await PersistAsync(outcome.Credential, ct).ConfigureAwait(false);
            }

            // Any 403 maps to the seat-required exception, whatever its failure code;
            // RequiresQlmSeat is not consulted here.
            if (outcome.StatusCode == 403)
            {
                // 403 ENROLL_QLM_SEAT_REQUIRED — re-POSTing cannot succeed until the machine is
                // activated in QLM, so hold a cooldown against retries.
                TripBreaker(_options.DefaultCooldown, outcome.FailureCode, outcome.StatusCode);
                throw QlmSeatRequired();
            }

            if (outcome.StatusCode == 409)
            {
                // Attempt 2 (resume) when the consumer's request factory can supply the activation
                // triple; otherwise terminal.
                return await ResumeAsync(ct).ConfigureAwait(false);
            }

            // A zero Retry-After gives a zero cooldown. Because ThrowIfInCooldown compares with
            // >=, the next call is not suppressed.
            if (outcome.StatusCode == 429)
            {
                // Hold the Retry-After (or the default cooldown) to prevent hammering.
                TimeSpan cooldown = outcome.RetryAfter ?? _options.DefaultCooldown;
                TripBreaker(cooldown, outcome.FailureCode, outcome.StatusCode);
                throw Terminal(outcome, "rate-limited");
            }

            // Every other status, including 5xx and unexpected codes, holds the default cooldown.
            TripBreaker(_options.DefaultCooldown, outcome.FailureCode, outcome.StatusCode);
            throw Terminal(outcome, "failed");
        }

        /// <summary>
        /// The <c>409</c> conflict resume: one further enroll POST with the request the consumer's
        /// factory supplies for <see cref="EnrollmentAttemptKind.ResumeWithTriple"/>.
        /// </summary>
        private async Task<InstallCredential> ResumeAsync(CancellationToken ct)
        {
            // Without resume, the 409 is cached as ENROLLMENT_CONFLICT. Calls during the cooldown
            // then re-throw that code with status 409.
            if (!_supportsResume)
            {
                // Resume mode wasn't engaged at construction time (legacy construction whose factory
                // doesn't receive the attempt kind), so the conflict is terminal.
                TripBreaker(_options.DefaultCooldown, "ENROLLMENT_CONFLICT", 409);
                throw new InstallEnrollmentException(
                    "lic-v1 enrollment hit a 409 conflict but no resume request factory is configured to supply "
                    + "the activation triple; cannot resume without a triple.",
                    "ENROLLMENT_CONFLICT",
                    409);
            }

            // Ask the consumer's factory for the RESUME request.
            EnrollmentRequest resumeRequest =
                await InvokeFactoryAsync(EnrollmentAttemptKind.ResumeWithTriple, ct).ConfigureAwait(false);
            EnrollmentOutcome outcome = await EnrollGuardedAsync(resumeRequest, ct).ConfigureAwait(false);

            if (outcome.Succeeded && outcome.Credential is not null)
            {
                return await PersistAsync(outcome.Credential, ct).ConfigureAwait(false);
            }

            if (outcome.StatusCode == 403)
            {
                // Resume was refused with the seat prerequisite: hold a cooldown and surface the
                // activation prompt.
                TripBreaker(_options.DefaultCooldown, outcome.FailureCode, outcome.StatusCode);
                throw QlmSeatRequired();
            }

            // Example: resume returns 429 with a Retry-After of 30 seconds, so the breaker holds
            // 30 seconds. A 500 holds DefaultCooldown, five minutes unless configured otherwise.
            TimeSpan resumeCooldown = outcome.StatusCode == 429
                ? (outcome.RetryAfter ?? _options.DefaultCooldown)
                : _options.DefaultCooldown;
            TripBreaker(resumeCooldown, outcome.FailureCode, outcome.StatusCode);
            throw Terminal(outcome, "resume failed");
        }

        /// <summary>
        /// Runs one enrollment POST through the inner client, tripping the breaker on any
        /// transport failure.
        /// </summary>
        private async Task<EnrollmentOutcome> EnrollGuardedAsync(
            EnrollmentRequest request,
            CancellationToken ct)
        {
            try
            {
                return await _enrollmentClient.EnrollAsync(request, ct).ConfigureAwait(false);
            }
            catch (PublicClientHttpException)
            {
                // Status 0 and no code are cached, so a suppressed call surfaces a generic
                // cooldown exception with status 0. Only PublicClientHttpException trips the
                // breaker. Cancellation and other exceptions propagate and leave the breaker
                // untouched.
                TripBreaker(_options.DefaultCooldown, failureCode: null, statusCode: 0);
                throw;
            }
        }

        /// <summary>Persists a credential and clears the breaker.</summary>
        private async Task<InstallCredential> PersistAsync(InstallCredential credential, CancellationToken ct)
        {
            // The seed is saved before the breaker is cleared. If SaveAsync throws, the breaker
            // keeps its prior state and the next call finds no seed and enrolls again.
            await _store.SaveAsync(credential, ct).ConfigureAwait(false);
            ClearBreaker();
            return credential;
        }

        /// <summary>
        /// Resolves the consumer's enrollment request, surfacing a clear error when the factory
        /// returns null.
        /// </summary>
        private async Task<EnrollmentRequest> InvokeFactoryAsync(
            EnrollmentAttemptKind kind,
            CancellationToken ct)
        {
            // The factory runs while the enrollment gate is held, so a slow factory blocks
            // concurrent first-run callers. A null result throws without tripping the breaker.
            EnrollmentRequest? request = await _requestFactory(kind, ct).ConfigureAwait(false);
            if (request is null)
            {
                throw new InvalidOperationException(
                    "The enrollment request factory returned null.");
            }

            return request;
        }

        /// <summary>
        /// Adapts the legacy kindless <c>requestFactory</c> to the kind-parameterized factory the
        /// source holds internally. The kind is dropped — a legacy factory has no notion of resume
        /// mode, so resume stays disabled on that construction.
        /// </summary>
        private static Func<EnrollmentAttemptKind, CancellationToken, Task<EnrollmentRequest>>
            Adapt(Func<CancellationToken, Task<EnrollmentRequest>> legacy)
        {
            // The kind is discarded, so a resume call would reuse the initial request.
            // _supportsResume being false is what prevents that.
            return (kind, ct) => legacy(ct);
        }

        /// <summary>
        /// The distinct exception for the client-onboarding prerequisite, so a consumer can prompt
        /// for activation rather than treat it as a generic enrollment failure.
        /// </summary>
        private static QlmSeatRequiredException QlmSeatRequired()
        {
            return new QlmSeatRequiredException(
                "lic-v1 enrollment requires an active QLM seat -- activate this machine in QLM first.");
        }

        /// <summary>
        /// Maps a failed outcome onto a thrown <see cref="InstallEnrollmentException"/> carrying
        /// the parsed lic-v1 failure code and status.
        /// </summary>
        private static InstallEnrollmentException Terminal(EnrollmentOutcome outcome, string phase)
        {
            return new InstallEnrollmentException(
                string.Concat(
                    $"lic-v1 enrollment {phase} (HTTP {outcome.StatusCode}, code {outcome.FailureCode ?? "<none>"}); ",
                    "cannot sign without a seed."),
                outcome.FailureCode,
                outcome.StatusCode);
        }

        // --- Circuit breaker helpers (trip-model; serialised by _breakerLock) ---

        /// <summary>
        /// Opens the circuit: further enrollment is suppressed until now + <paramref name="cooldown"/>.
        /// The most recent rejection's code/status is cached so a suppressed call can re-throw the
        /// same classification.
        /// </summary>
        private void TripBreaker(TimeSpan cooldown, string? failureCode, int statusCode)
        {
            lock (_breakerLock)
            {
                // The deadline is absolute, read from the configured clock at trip time. Example:
                // a trip at 10:00 with the five-minute default suppresses calls until 10:05. A
                // later trip replaces the deadline, even with a shorter one.
                _cooldownUntil = _options.Clock() + cooldown;
                _lastFailureCode = failureCode;
                _lastStatusCode = statusCode;
            }
        }

        /// <summary>Closes the circuit.</summary>
        private void ClearBreaker()
        {
            lock (_breakerLock)
            {
                _cooldownUntil = null;
                _lastFailureCode = null;
                _lastStatusCode = 0;
            }
        }

        /// <summary>
        /// Throws the cached rejection as an <see cref="InstallEnrollmentException"/> when the
        /// cooldown is still active, so a suppressed call surfaces the same classification as the
        /// attempt that tripped the breaker without touching the server.
        /// </summary>
        private void ThrowIfInCooldown()
        {
            lock (_breakerLock)
            {
                // At exactly the deadline the cooldown counts as elapsed, and the caller may
                // enroll again.
                if (_cooldownUntil is null || _options.Clock() >= _cooldownUntil.Value)
                {
                    return;
                }

                // A cached 403 is rebuilt as the seat-required type, so a consumer catching
                // QlmSeatRequiredException sees the same type during the cooldown as on the
                // original rejection.
                if (_lastStatusCode == 403)
                {
                    throw new QlmSeatRequiredException(
                        "lic-v1 enrollment requires an active QLM seat -- activate this machine in QLM first (circuit-breaker cooldown).");
                }

                throw new InstallEnrollmentException(
                    "lic-v1 enrollment is in a circuit-breaker cooldown after a recent failure; not contacting the server until the cooldown elapses.",
                    _lastFailureCode,
                    _lastStatusCode);
            }
        }
    }
}

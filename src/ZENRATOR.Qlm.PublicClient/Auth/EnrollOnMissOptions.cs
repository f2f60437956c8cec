using System;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Configuration for the client-driven lic-v1 enrollment backstop
    /// (<see cref="EnrollOnMissInstallSeedSource"/>). A failed enrollment trips the circuit
    /// breaker, and the next <see cref="IInstallSeedSource.GetAsync"/> call surfaces that rejection
    /// until the cooldown elapses, then re-attempts.
    /// </summary>
    public sealed class EnrollOnMissOptions
    {
        /// <summary>
        /// Gets or sets how long the circuit breaker holds off a fresh enrollment attempt after a
        /// failure (see <see cref="Clock"/> for the deterministic clock). A server <c>429</c>
        /// <c>Retry-After</c> back-off takes precedence over this value. Defaults to five minutes.
        /// </summary>
        public TimeSpan DefaultCooldown { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Gets or sets the clock the circuit breaker reads to decide whether its cooldown has
        /// elapsed. Defaults to <see cref="DateTimeOffset.UtcNow"/>. Overridable so a consumer can
        /// pin a deterministic clock for tests.
        /// </summary>
        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    }
}

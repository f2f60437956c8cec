using System;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// An install's local credential: its GUID <see cref="InstallId"/> and its 32-byte seed
    /// <see cref="SeedBytes"/>.
    /// </summary>
    public sealed class InstallCredential
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallCredential"/> class.
        /// </summary>
        /// <param name="installId">The install GUID.</param>
        /// <param name="seedBytes">
        /// The raw 32-byte seed. Exactly 32 bytes are required.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="installId"/> is null, empty, or whitespace, or when
        /// <paramref name="seedBytes"/> is not exactly 32 bytes.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="seedBytes"/> is null.
        /// </exception>
        public InstallCredential(string installId, byte[] seedBytes)
        {
            // Whitespace-only ids are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(installId))
            {
                throw new ArgumentException(
                    "Install id must be a non-empty string.",
                    nameof(installId));
            }

            // The null check comes first so that a null seed raises ArgumentNullException, not a
            // NullReferenceException from reading Length.
            if (seedBytes is null)
            {
                throw new ArgumentNullException(nameof(seedBytes));
            }

            if (seedBytes.Length != 32)
            {
                throw new ArgumentException(
                    "The lic-v1 seed must be exactly 32 bytes.",
                    nameof(seedBytes));
            }

            InstallId = installId;
            // The array is stored by reference, so later changes to the caller's array are visible
            // through SeedBytes.
            SeedBytes = seedBytes;
        }

        /// <summary>The install GUID (original casing).</summary>
        public string InstallId { get; }

        /// <summary>The raw 32-byte seed.</summary>
        public byte[] SeedBytes { get; }
    }
}

using System;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Options for the enrollment client.
    /// </summary>
    public sealed class EnrollmentClientOptions
    {
        /// <summary>
        /// The base address of the server the enrollment requests are sent to.
        /// </summary>
        public Uri? BaseAddress { get; set; }
    }
}

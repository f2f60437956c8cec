namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>Authenticates one outbound request (e.g. stamps a credential header).</summary>
    public interface ITransportAuthenticator
    {
        /// <summary>
        /// The HMAC implementation stamps the given request in place and returns that same
        /// instance.
        /// </summary>
        Task<HttpRequestMessage> AuthenticateAsync(HttpRequestMessage request, CancellationToken ct);
    }

    /// <summary>Supplies the install credential the HMAC transport signs with.</summary>
    public interface IInstallSeedSource
    {
        Task<InstallCredential> GetAsync(CancellationToken ct);
    }

    /// <summary>The consumer's persistent store of the install credential.</summary>
    public interface IInstallSeedStore
    {
        /// <summary>
        /// Null means no credential has been stored yet.
        /// </summary>
        Task<InstallCredential?> TryReadAsync(CancellationToken ct);

        Task SaveAsync(InstallCredential credential, CancellationToken ct);
    }

    /// <summary>The lic-v1 enrollment POST.</summary>
    public interface IInstallEnrollmentClient
    {
        Task<EnrollmentOutcome> EnrollAsync(EnrollmentRequest request, CancellationToken ct);
    }

    /// <summary>Which enrollment POST a request factory is asked for.</summary>
    public enum EnrollmentAttemptKind
    {
        Initial,
        ResumeWithTriple,
    }

    /// <summary>The establishing company sent on enrollment.</summary>
    public enum ZenratorCompany
    {
        /// <summary>
        /// The enrollment client sends request.Company.ToWire(), not the member name.
        /// </summary>
        Zenrator,
        Css,
        SyroTo,
    }

    /// <summary>The credentials of one licensed request.</summary>
    public interface ILicensedRequestContext
    {
        /// <summary>
        /// These two values are stamped as credential headers only on requests that carry this
        /// context.
        /// </summary>
        string ActivationKey { get; }

        string ComputerKey { get; }
    }
}

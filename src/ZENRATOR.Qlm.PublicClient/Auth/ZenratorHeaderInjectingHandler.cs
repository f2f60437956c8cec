using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZENRATOR.Qlm.Contracts.Headers;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// <see cref="DelegatingHandler"/> that stamps the provider-sourced <c>X-ZENRATOR-*</c>
    /// metadata headers on every outbound request.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the request carries a <see cref="LicensedRequestContext"/>, the
    /// <see cref="LicensedHeaderSet"/> additionally stamps the <c>ActivationKey</c> and
    /// <c>ComputerKey</c> credential headers; otherwise the <see cref="UnlicensedHeaderSet"/>
    /// stamps the metadata headers only.
    /// </para>
    /// <para>
    /// Headers that could not be stamped are logged at <see cref="LogLevel.Debug"/>; a missing
    /// ComputerId is additionally logged once per handler instance at <see cref="LogLevel.Error"/>.
    /// </para>
    /// </remarks>
    /// <seealso cref="ILicenseSessionProvider"/>
    internal sealed class ZenratorHeaderInjectingHandler : DelegatingHandler
    {
        private readonly IComputerIdProvider _computerId;
        private readonly IComputerNameProvider _computerName;
        private readonly IQlmVersionProvider _qlmVersion;
        private readonly IPlatformInfoProvider _platformInfo;
        private readonly ILicenseSessionProvider _licenseSession;
        private readonly IParentProcessProvider _parentProcess;
        private readonly ICadPlatformProvider _cadPlatform;
        private readonly IBuildProvenanceProvider _buildProvenance;
        private readonly ILogger<ZenratorHeaderInjectingHandler>? _logger;
        private readonly bool _stampLegacyLmVersion;
        /// <summary>
        /// Set to 1 by the first ComputerId error and never reset; int so that Interlocked can swap
        /// it.
        /// </summary>
        private int _computerIdGapLogged;

        public ZenratorHeaderInjectingHandler(
            IComputerIdProvider computerId,
            IComputerNameProvider computerName,
            IQlmVersionProvider qlmVersion,
            IPlatformInfoProvider platformInfo,
            ILicenseSessionProvider licenseSession,
            IParentProcessProvider parentProcess,
            ICadPlatformProvider cadPlatform,
            IBuildProvenanceProvider buildProvenance,
            ILogger<ZenratorHeaderInjectingHandler>? logger = null,
            PublicClientOptions? options = null)
        {
            _computerId = computerId ?? throw new ArgumentNullException(nameof(computerId));
            _computerName = computerName ?? throw new ArgumentNullException(nameof(computerName));
            _qlmVersion = qlmVersion ?? throw new ArgumentNullException(nameof(qlmVersion));
            _platformInfo = platformInfo ?? throw new ArgumentNullException(nameof(platformInfo));
            _licenseSession = licenseSession ?? throw new ArgumentNullException(nameof(licenseSession));
            _parentProcess = parentProcess ?? throw new ArgumentNullException(nameof(parentProcess));
            _cadPlatform = cadPlatform ?? throw new ArgumentNullException(nameof(cadPlatform));
            _buildProvenance = buildProvenance ?? throw new ArgumentNullException(nameof(buildProvenance));
            _logger = logger;
            // An unwired options slot keeps the default (do not stamp).
            _stampLegacyLmVersion = options?.StampLegacyLmVersion ?? false;
        }

        /// <inheritdoc />
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Branch on the per-request context the licensed methods attach, NOT on the registered
            // session provider: a registered session must not bleed ActivationKey/ComputerKey onto
            // an unlicensed request.
            UnlicensedHeaderSet headerSet =
                LicensedRequestContext.TryGet(request, out ILicensedRequestContext? licensedContext)
                    ? new LicensedHeaderSet(
                        _computerId,
                        _computerName,
                        _qlmVersion,
                        _platformInfo,
                        _licenseSession,
                        _parentProcess,
                        _cadPlatform,
                        _buildProvenance,
                        licensedContext!,
                        _stampLegacyLmVersion)
                    : new UnlicensedHeaderSet(
                        _computerId,
                        _computerName,
                        _qlmVersion,
                        _platformInfo,
                        _licenseSession,
                        _parentProcess,
                        _cadPlatform,
                        _buildProvenance,
                        _stampLegacyLmVersion);

            // Stamping happens before the request reaches the inner handler, so everything further
            // down the pipeline sees these headers.
            UnlicensedStampResult stamp = headerSet.StampHeaders(request);
            // Gaps never stop the request; it is sent with those headers missing or empty.
            RecordGaps(request, stamp);

            return base.SendAsync(request, cancellationToken);
        }

        // Only a missing ComputerId is logged as an error; the other gaps are logged at debug level.
        // The once-per-instance gate exists because this handler lives as long as the HttpClient:
        // a permanently missing value is one bug and one actionable line, not something to restate
        // on every call.
        private void RecordGaps(HttpRequestMessage request, UnlicensedStampResult result)
        {
            // Nothing is logged without a logger or without gaps, so the ComputerId error can
            // appear only when Gaps is non-empty.
            if (_logger is null || result.Gaps.Count == 0)
            {
                return;
            }

            // Exchange returns the old value, so among concurrent requests only the first to swap
            // from 0 logs the error.
            if (result.ComputerIdMissing && Interlocked.Exchange(ref _computerIdGapLogged, 1) == 0)
            {
                _logger.LogError(
                    "{Header} has no value on {Method} {Path} and was sent empty: {Reason}. The "
                    + "ComputerID is mandatory on every request and is derived from live hardware "
                    + "ids each session, so a blank is a defect; fix the host's provider.",
                    "X-ZENRATOR-Computer-Id",
                    request.Method,
                    request.RequestUri?.AbsolutePath,
                    result.ComputerIdFailure ?? "no reason recorded");
            }

            // Written on every request with gaps, including the one that also logged the
            // ComputerId error.
            _logger.LogDebug(
                "Unlicensed headers not stamped on {Path}: {Gaps}",
                request.RequestUri?.AbsolutePath,
                string.Join(",", result.Gaps));
        }
    }
}

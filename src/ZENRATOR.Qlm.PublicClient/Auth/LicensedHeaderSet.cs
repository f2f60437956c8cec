using System.Net.Http;
using ZENRATOR.Qlm.Contracts.Headers;
using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.Qlm.PublicClient.Auth
{
    /// <summary>
    /// Header set for licensed requests: the unlicensed metadata headers plus the two
    /// per-request credential headers <c>ActivationKey</c> and <c>ComputerKey</c>, both read
    /// from the per-request <see cref="ILicensedRequestContext"/> the licensed methods attach.
    /// </summary>
    /// <remarks>
    /// Selected by <see cref="ZenratorHeaderInjectingHandler"/> from the per-request context, NOT from
    /// registered provider availability — registering <see cref="ILicenseSessionProvider"/> must
    /// not make every outbound request carry licensed headers.
    /// </remarks>
    internal sealed class LicensedHeaderSet : UnlicensedHeaderSet
    {
        /// <summary>
        /// These names must match the header names the server reads. Renaming either one silently
        /// drops the credential from licensed requests.
        /// </summary>
        internal const string ActivationKeyHeaderName = "ActivationKey";
        internal const string ComputerKeyHeaderName = "ComputerKey";

        private readonly ILicensedRequestContext _context;

        internal LicensedHeaderSet(
            IComputerIdProvider computerId,
            IComputerNameProvider computerName,
            IQlmVersionProvider qlmVersion,
            IPlatformInfoProvider platformInfo,
            ILicenseSessionProvider licenseSession,
            IParentProcessProvider parentProcess,
            ICadPlatformProvider cadPlatform,
            IBuildProvenanceProvider buildProvenance,
            ILicensedRequestContext context,
            bool stampLegacyLmVersion = false)
            : base(
                computerId,
                computerName,
                qlmVersion,
                platformInfo,
                licenseSession,
                parentProcess,
                cadPlatform,
                buildProvenance,
                stampLegacyLmVersion)
        {
            // The context is not null-checked here. StampHeaders dereferences it on every call, so
            // a null context fails only at stamping time.
            _context = context;
        }

        internal override UnlicensedStampResult StampHeaders(HttpRequestMessage request)
        {
            // The base metadata headers are stamped first and the two credential headers after
            // them. The base result is returned unchanged, so the credential headers do not affect
            // it.
            UnlicensedStampResult result = base.StampHeaders(request);
            // The context values are never null when built by LicensedRequestContext, because null
            // becomes an empty string there, so an absent key reaches SetHeader as empty.
            SetHeader(request, ActivationKeyHeaderName, _context.ActivationKey);
            SetHeader(request, ComputerKeyHeaderName, _context.ComputerKey);
            return result;
        }
    }
}

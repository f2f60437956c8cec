/*
 * Stamps the metadata headers sent on every licence-server request, one value per provider, and
 * reports which ones came out empty. StampHeaders reads each provider through a local helper that
 * catches exceptions, so one failing provider does not stop the rest. The computer id additionally
 * records why it is missing. Each header is removed before it is set, so stamping the same request
 * twice leaves one copy.
 */
using System.Net.Http;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.Contracts.Headers;

/// <summary>The provider-sourced <c>X-ZENRATOR-*</c> metadata header names.</summary>
public static class ZenratorHeaderNames
{
    public const string ComputerId = "X-ZENRATOR-Computer-Id";
    public const string ComputerName = "X-ZENRATOR-Computer-Name";
    public const string QlmVersion = "X-ZENRATOR-Qlm-Version";
    public const string LicensingVersion = "X-ZENRATOR-Licensing-Version";
    public const string PlatformInfo = "X-ZENRATOR-Platform-Info";
    public const string SessionId = "X-ZENRATOR-Session-Id";
    public const string SessionVersion = "X-ZENRATOR-Session-Version";
    public const string LaunchWarnings = "X-ZENRATOR-Launch-Warnings";
    public const string ApplicationVersion = "X-ZENRATOR-Application-Version";
    public const string ProcessName = "X-ZENRATOR-Process-Name";
    public const string ProcessVersion = "X-ZENRATOR-Process-Version";
    public const string CadPlatform = "X-ZENRATOR-Cad-Platform";
    public const string CommitSha = "X-ZENRATOR-Commit-Sha";
    public const string DllSha256 = "X-ZENRATOR-Dll-Sha256";

    /// <summary>Legacy name the QLM version was once sent under.</summary>
    public const string LegacyLmVersion = "X-ZENRATOR-LM-Version";
}

/// <summary>What one <see cref="UnlicensedHeaderSet.StampHeaders"/> call could not fill.</summary>
internal sealed class UnlicensedStampResult
{
    internal UnlicensedStampResult(IReadOnlyList<string> gaps, bool computerIdMissing, string? computerIdFailure)
    {
        Gaps = gaps;
        ComputerIdMissing = computerIdMissing;
        ComputerIdFailure = computerIdFailure;
    }

    /// <summary>The header names sent empty.</summary>
    public IReadOnlyList<string> Gaps { get; }

    /// <summary>
    /// True exactly when a failure reason was recorded, which covers both a throwing provider and
    /// an empty id.
    /// </summary>
    public bool ComputerIdMissing { get; }

    /// <summary>Why the computer id is missing, when it is.</summary>
    public string? ComputerIdFailure { get; }
}

/// <summary>
/// Stamps the metadata headers every request carries, one per provider value, replacing any
/// earlier copy (retries replay the same request). An empty value, or a provider that throws,
/// is sent empty and recorded as a gap.
/// </summary>
internal class UnlicensedHeaderSet
{
    private readonly IComputerIdProvider _computerId;
    private readonly IComputerNameProvider _computerName;
    private readonly IQlmVersionProvider _qlmVersion;
    private readonly IPlatformInfoProvider _platformInfo;
    private readonly ILicenseSessionProvider _licenseSession;
    private readonly IParentProcessProvider _parentProcess;
    private readonly ICadPlatformProvider _cadPlatform;
    private readonly IBuildProvenanceProvider _buildProvenance;
    private readonly bool _stampLegacyLmVersion;

    internal UnlicensedHeaderSet(
        IComputerIdProvider computerId,
        IComputerNameProvider computerName,
        IQlmVersionProvider qlmVersion,
        IPlatformInfoProvider platformInfo,
        ILicenseSessionProvider licenseSession,
        IParentProcessProvider parentProcess,
        ICadPlatformProvider cadPlatform,
        IBuildProvenanceProvider buildProvenance,
        bool stampLegacyLmVersion = false)
    {
        _computerId = computerId;
        _computerName = computerName;
        _qlmVersion = qlmVersion;
        _platformInfo = platformInfo;
        _licenseSession = licenseSession;
        _parentProcess = parentProcess;
        _cadPlatform = cadPlatform;
        _buildProvenance = buildProvenance;
        _stampLegacyLmVersion = stampLegacyLmVersion;
    }

    internal virtual UnlicensedStampResult StampHeaders(HttpRequestMessage request)
    {
        // Both locals are captured by the Stamp helper and filled as it runs.
        var gaps = new List<string>();
        string? computerIdFailure = null;

        string? Stamp(string name, Func<string?> read)
        {
            string? value;
            try
            {
                value = read();
                // Only the computer id records a reason for an empty value; other empty values
                // just become gaps.
                if (string.IsNullOrEmpty(value) && name == ZenratorHeaderNames.ComputerId)
                {
                    computerIdFailure = "the provider returned an empty id";
                }
            }
            catch (Exception ex)
            {
                // Any exception type is caught. The reason keeps the exception's type name and
                // message, for example "IOException: message text".
                value = null;
                if (name == ZenratorHeaderNames.ComputerId)
                {
                    computerIdFailure = $"{ex.GetType().Name}: {ex.Message}";
                }
            }

            // Null and empty both count as gaps, so a throwing provider is listed by name just
            // like a blank one. A whitespace-only value is not a gap.
            if (string.IsNullOrEmpty(value))
            {
                gaps.Add(name);
            }

            // The header is set even when the value is empty, so the request always carries every
            // name.
            SetHeader(request, name, value);
            return value;
        }

        // Gaps are listed in this stamping order, computer id first.
        Stamp(ZenratorHeaderNames.ComputerId, _computerId.GetComputerId);
        Stamp(ZenratorHeaderNames.ComputerName, _computerName.GetComputerName);
        // The returned value is kept so the legacy header below reuses it without calling the
        // provider a second time.
        var qlmVersion = Stamp(ZenratorHeaderNames.QlmVersion, _qlmVersion.GetQlmVersion);
        Stamp(ZenratorHeaderNames.LicensingVersion, _qlmVersion.GetLicensingVersion);
        Stamp(ZenratorHeaderNames.PlatformInfo, _platformInfo.GetPlatformInfo);
        // Property reads are wrapped in lambdas so that their exceptions are also caught inside
        // Stamp.
        Stamp(ZenratorHeaderNames.SessionId, () => _licenseSession.SessionId);
        Stamp(ZenratorHeaderNames.SessionVersion, () => _licenseSession.SessionVersion);
        Stamp(ZenratorHeaderNames.LaunchWarnings, () => _licenseSession.LaunchWarnings);
        Stamp(ZenratorHeaderNames.ApplicationVersion, () => _parentProcess.ApplicationVersion);
        Stamp(ZenratorHeaderNames.ProcessName, () => _parentProcess.ProcessName);
        Stamp(ZenratorHeaderNames.ProcessVersion, () => _parentProcess.ProcessVersion);
        Stamp(ZenratorHeaderNames.CadPlatform, _cadPlatform.GetCadPlatform);
        Stamp(ZenratorHeaderNames.CommitSha, () => _buildProvenance.CommitSha);
        Stamp(ZenratorHeaderNames.DllSha256, () => _buildProvenance.DllSha256);
        // The legacy header bypasses Stamp, so an empty version adds no second gap for it.
        if (_stampLegacyLmVersion)
        {
            SetHeader(request, ZenratorHeaderNames.LegacyLmVersion, qlmVersion);
        }

        return new UnlicensedStampResult(gaps, computerIdFailure is not null, computerIdFailure);
    }

    /// <summary>Sets exactly one copy of <paramref name="name"/> on the request.</summary>
    protected static void SetHeader(HttpRequestMessage request, string name, string? value)
    {
        // TryAddWithoutValidation accepts values that the validating Add would reject, and a null
        // value is sent as an empty string.
        request.Headers.Remove(name);
        request.Headers.TryAddWithoutValidation(name, value ?? string.Empty);
    }
}

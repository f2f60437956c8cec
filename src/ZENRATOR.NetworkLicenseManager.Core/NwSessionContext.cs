using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.NetworkLicenseManager.Core;

/// <summary>
/// The NLM run's session identity, stamped on every log scope: one <see cref="SessionId"/> per
/// process (the licence client's <c>X-ZENRATOR-Session-Id</c>), the launch mode, and the launching
/// host's session when it passed one.
/// </summary>
public sealed class NwSessionContext
{
    /// <summary>
    /// Not stored here; each read asks a new ProcessLicenseSessionProvider.
    /// </summary>
    public string SessionId => new ProcessLicenseSessionProvider().SessionId;

    /// <summary><c>standalone</c>, or <c>lm-launched</c> when a host started the NLM.</summary>
    public string LaunchMode { get; set; } = "standalone";

    /// <summary>
    /// Null when the NLM runs standalone or the host passed no session.
    /// </summary>
    public string? ParentSessionId { get; set; }
}

/// <summary>Options of the NLM, set by the caller of <c>AddNetworkLicenseActivator</c>.</summary>
public sealed class NetworkLicenseManagerOptions
{
    /// <summary>True when the activation dialog runs inside a host (the embedded activator).</summary>
    public bool IsEmbedded { get; set; }

    /// <summary>The folder the file logger writes to.</summary>
    public string LogDirectory { get; set; } = string.Empty;

    /// <summary>
    /// The licence server address the public client uses. Left empty, it is read from
    /// <c>ZENRATOR_QLM_PUBLIC_BASE_URL</c>, else <c>ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL</c>, else the
    /// client's default.
    /// </summary>
    public string QlmPublicBaseAddress { get; set; } = string.Empty;
}

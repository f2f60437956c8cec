using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using ZENRATOR.NetworkLicenseManager.Core.Web;

using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Resolves <c>INSTALLATION_GUIDE_V27</c> through the external link resolver and opens it via
/// the OS shell.
/// </summary>
internal sealed class InstallationGuideLauncher : IInstallationGuideLauncher
{
    private readonly IExternalLinkResolver _resolver;
    private readonly Func<string, bool> _opener;
    private readonly ILogger<InstallationGuideLauncher> _logger;

    public InstallationGuideLauncher(
        IExternalLinkResolver resolver,
        ILogger<InstallationGuideLauncher> logger)
        : this(resolver, OpenViaShell, logger)
    {
    }

    /// <summary>Test seam — substitutes a synchronous opener for <see cref="Process.Start(string)"/>.</summary>
    internal InstallationGuideLauncher(
        IExternalLinkResolver resolver,
        Func<string, bool> opener,
        ILogger<InstallationGuideLauncher> logger)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(logger);
        _resolver = resolver;
        _opener = opener;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> OpenAsync(CancellationToken ct = default)
    {
        // Resumes on the captured context, so the opener and logging run on the caller's thread.
        var url = await _resolver.ResolveAsync("INSTALLATION_GUIDE_V27", ct).ConfigureAwait(true);
        // A blank or unresolved link returns false without calling the opener, so the click does
        // nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            _logger.LogWarning("Installation guide link did not resolve; the button click is a no-op this attempt.");
            return false;
        }
        try
        {
            // Opener exceptions are logged and turned into false, so OpenAsync only faults if the
            // resolver throws.
            return _opener(url);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open the installation guide.");
            return false;
        }
    }

    private static bool OpenViaShell(string url)
    {
        // UseShellExecute must be true for a URL. With false, Process.Start would try to run the
        // string as an executable.
        var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
        // No process comes back when the shell hands the link to a browser that is already running.
        using var process = Process.Start(startInfo);
        return true;
    }
}

/*
 * Builds a slash-separated platform string of OS name, OS version and runtime framework
 * description, as reported by the runtime.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Default platform info provider that returns framework and OS details.
/// </summary>
internal sealed class DefaultPlatformInfoProvider : IPlatformInfoProvider
{
    /// <inheritdoc />
    public string GetPlatformInfo()
    {
        var platform = ResolveOsPlatform();
        var version = Environment.OSVersion.Version.ToString();
        // A null description leaves the third segment empty.
        string frameworkDescription = RuntimeInformation.FrameworkDescription ?? string.Empty;

        // Invariant culture keeps the output independent of the machine's regional settings.
        return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", platform, version, frameworkDescription);
    }

    private static string ResolveOsPlatform()
    {
        // Checked in order Windows, Linux, OSX; the first match wins.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "Windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "Linux";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "OSX";
        }

        // Any other platform, such as FreeBSD, falls through to this.
        return "Unknown";
    }
}

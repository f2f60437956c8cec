/*
 * Computes the display version once per process: the informational version if it has text, else
 * the assembly version, else empty, cut before any '+' build suffix.
 */
using System.Reflection;

namespace ZENRATOR.NetworkLicenseManager.Ui;

internal static class NwVersionInfo
{
    /// <summary>
    /// Short display version for the NLM Ui (e.g. "1.1.2.5").
    /// </summary>
    public static string DisplayVersion { get; } = ResolveDisplayVersion();

    private static string ResolveDisplayVersion()
    {
        var assembly = typeof(NwVersionInfo).Assembly;

        var informational = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute))
            as AssemblyInformationalVersionAttribute;

        var raw = !string.IsNullOrWhiteSpace(informational?.InformationalVersion)
            ? informational!.InformationalVersion!
            : assembly.GetName().Version?.ToString() ?? string.Empty;

        var plusIndex = raw.IndexOf('+', StringComparison.Ordinal);
        // Requiring an index above zero keeps a leading '+' intact, so "1.2.0+abc" becomes "1.2.0"
        // but "+abc" is returned whole.
        if (plusIndex > 0)
        {
            return raw[..plusIndex];
        }

        return raw;
    }
}

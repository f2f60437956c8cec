namespace ZENRATOR.Qlm.Contracts.Routes;

/// <summary>
/// Tier-A classification of the public routes: the identification-only routes carry no
/// credential in their body and are sent without authentication.
/// </summary>
public static class ZenratorPublicTierA
{
    /// <summary>
    /// Exact path strings, case ignored. Query strings or trailing slashes do not match.
    /// </summary>
    private static readonly HashSet<string> IdentificationOnlyPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "/v27/public/version/latest",
    };

    public static bool IsIdentificationOnly(string path) =>
        !string.IsNullOrEmpty(path) && IdentificationOnlyPaths.Contains(path);
}

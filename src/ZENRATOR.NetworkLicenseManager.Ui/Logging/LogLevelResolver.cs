using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

public static class LogLevelResolver
{
    /// <summary>Env-var override key. Matches the NLM convention <c>ZENRATOR_NLM_LOGLEVEL</c>.</summary>
    public const string EnvVarName = "ZENRATOR_NLM_LOGLEVEL";

    /// <summary>appsettings.json config key. Lives under the NLM section.</summary>
    public const string ConfigKey = "NetworkLicenseManager:MinimumLogLevel";

    /// <summary>
    /// Resolves the effective launch floor. Precedence: env var &gt; appsettings.json &gt; Information.
    /// Invalid values fall through to the next layer; they do not throw.
    /// </summary>
    public static LogLevel Resolve(string? configuredValue)
    {
        // The environment is read on every call, so a change to the variable applies at the next
        // Resolve.
        var fromEnv = Environment.GetEnvironmentVariable(EnvVarName);
        return Parse(fromEnv, configuredValue);
    }

    /// <summary>
    /// Pure parser exposed to tests; no env-var access. Treat invalid / empty strings as "no override".
    /// </summary>
    public static LogLevel Parse(string? environmentValue, string? configuredValue)
    {
        if (TryParseLevel(environmentValue, out var fromEnv))
        {
            return fromEnv;
        }

        if (TryParseLevel(configuredValue, out var fromConfig))
        {
            return fromConfig;
        }

        return LogLevel.Information;
    }

    private static bool TryParseLevel(string? value, out LogLevel level)
    {
        level = LogLevel.Information;
        // IsDefined rejects numeric strings such as "42" that Enum.TryParse accepts. "None" is a
        // defined level, so it parses and is returned.
        return !string.IsNullOrWhiteSpace(value)
               && Enum.TryParse(value, ignoreCase: true, out level)
               && Enum.IsDefined(level);
    }
}

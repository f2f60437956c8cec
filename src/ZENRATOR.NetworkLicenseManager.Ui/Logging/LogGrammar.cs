/*
 * Builds pipe-delimited log rows from six fields: timestamp, level token, component, event code,
 * message and a space-separated key=value context. FormatLine joins the fields with
 * FieldDelimiter. Message and context go through EscapeField, so an embedded " | " is written as "
 * \| " and cannot start a new field. Each context value is first passed through FormatValue.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui.Logging;

/// <summary>
/// The NLM log-row grammar: pipe-delimited fields, level tokens and a trailing
/// <c>key=value</c> context field.
/// </summary>
public static class LogGrammar
{
    public const string FieldDelimiter = " | ";

    /// <summary>
    /// A backslash before the pipe marks a delimiter sequence that came from field content rather
    /// than from the row layout.
    /// </summary>
    public const string EscapedFieldDelimiter = " \\| ";

    public static string LevelToken(LogLevel level)
    {
        // Any level outside the six named ones, including LogLevel.None, maps to NONE.
        return level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "FATAL",
            _ => "NONE",
        };
    }

    /// <summary>Returns the last segment of a dotted category name.</summary>
    public static string ShortComponent(string category)
    {
        if (string.IsNullOrEmpty(category))
        {
            return category;
        }

        var lastDot = category.LastIndexOf('.');
        // With no dot, or a trailing dot as in "A.B.", the name is returned unchanged;
        // "Ns.Logging.Foo" yields "Foo".
        if (lastDot < 0 || lastDot >= category.Length - 1)
        {
            return category;
        }

        return category[(lastDot + 1)..];
    }

    public static string EscapeField(string value)
    {
        // A null or empty value passes through unchanged.
        return string.IsNullOrEmpty(value)
            ? value
            : value.Replace(FieldDelimiter, EscapedFieldDelimiter);
    }

    /// <summary>Quotes a context value when it is empty or holds a space, pipe or quote.</summary>
    public static string FormatValue(object? value)
    {
        var text = value?.ToString() ?? string.Empty;
        // Example: "a b" is returned quoted as "a b" because it holds a space, while "x" stays
        // bare.
        var needsQuotes = text.Length == 0
                          || text.IndexOf(' ') >= 0
                          || text.IndexOf('|') >= 0
                          || text.IndexOf('"') >= 0;
        if (!needsQuotes)
        {
            return text;
        }

        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again: a"b becomes "a\"b".
        var escaped = text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }

    public static string FormatLine(
        string timestamp,
        LogLevel level,
        string component,
        string? eventCode,
        string message,
        IReadOnlyList<KeyValuePair<string, object?>> context)
    {
        var sb = new StringBuilder();
        sb.Append(timestamp);
        sb.Append(FieldDelimiter).Append(LevelToken(level));
        sb.Append(FieldDelimiter).Append(component);
        // A null event code leaves an empty field, so every row still has six fields.
        sb.Append(FieldDelimiter).Append(eventCode ?? string.Empty);
        sb.Append(FieldDelimiter).Append(EscapeField(message));
        sb.Append(FieldDelimiter).Append(EscapeField(FormatContext(context)));
        return sb.ToString();
    }

    private static string FormatContext(IReadOnlyList<KeyValuePair<string, object?>> context)
    {
        if (context.Count == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>(context.Count);
        foreach (var pair in context)
        {
            // Entries with a null or empty key are dropped; if all keys are dropped, the context
            // field is empty.
            if (!string.IsNullOrEmpty(pair.Key))
            {
                parts.Add(pair.Key + "=" + FormatValue(pair.Value));
            }
        }

        return string.Join(" ", parts);
    }
}

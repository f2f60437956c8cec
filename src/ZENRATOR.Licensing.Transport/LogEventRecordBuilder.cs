using System.Text.Json;
using System.Text.Json.Nodes;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Licensing.Transport;

/// <summary>
/// Builds the canonical <c>event_record</c> JSON string from a payload + caller context.
/// Isolates the canonical-shape assembly so it can be reused across the log transport
/// surface without duplicating envelope-construction logic.
/// </summary>
public sealed class LogEventRecordBuilder
{
    private readonly IComputerIdProvider _computerIdProvider;
    private readonly ILogSubmissionContext _context;

    public LogEventRecordBuilder(IComputerIdProvider computerIdProvider, ILogSubmissionContext context)
    {
        _computerIdProvider = computerIdProvider ?? throw new System.ArgumentNullException(nameof(computerIdProvider));
        _context = context ?? throw new System.ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Builds the JSON-stringified canonical <c>event_record</c>. Null-aware fields:
    /// <c>activation_key</c> is sent as null when null or empty; <c>equipment_info</c> is
    /// always sent as null.
    /// </summary>
    /// <param name="logLevel">Already-resolved string log level (CRITICAL/ERROR/WARN/INFO/DEBUG).</param>
    /// <param name="logCategory">Free-text severity hint (uppercased historical grouping).</param>
    /// <param name="message">Already-composed final message string.</param>
    /// <param name="capturedAtUtc">UTC ISO-8601 timestamp when the event was captured.</param>
    /// <param name="context">Caller-supplied context block; enriched with the CAD platform.</param>
    /// <returns>Canonical JSON string ready for <see cref="SubmissionBuffer.Append"/>.</returns>
    public string BuildEventRecord(string logLevel, string logCategory, string message, string capturedAtUtc, object? context)
    {
        var eventId = System.Guid.NewGuid().ToString("D");
        var computerId = SafeGet(() => _computerIdProvider.GetComputerId() ?? string.Empty);
        var activationKeyRaw = ResolveActivationKeyRaw();
        var isLicensed = ResolveIsLicensed();
        var softwareVersion = SafeGet(() => _context.SoftwareVersion ?? "unknown");
        var hostApplication = SafeGet(() => _context.HostApplication ?? "unknown");
        var hostVersion = SafeGet(() => _context.HostVersion ?? "unknown");
        var cadPlatform = SafeGet(() => _context.CadPlatform ?? "unknown");
        var productCode = SafeGet(() => _context.ProductCode ?? "unknown");
        // Additive per-VC provenance tag. The ILogSubmissionContext implementer may expose
        // the resolved tier of the current loaded license VC (or null when there is none).
        // Emitted inside the enriched context rather than re-shaping the caller's
        // business payload.
        var computerIdTier = SafeGetNullable(() => (_context as IComputerIdTierContext)?.ComputerIdTier);

        return JsonSerializer.Serialize(new
        {
            schema_version = "v2.0",
            event_id = eventId,
            event_timestamp_utc = capturedAtUtc,
            vendor_code = "ZENRATOR",
            product_code = productCode,
            software_version = softwareVersion,
            host_application = hostApplication,
            host_version = hostVersion,
            computer_id = computerId,
            activation_key = string.IsNullOrEmpty(activationKeyRaw) ? null : activationKeyRaw,
            is_licensed = isLicensed,
            log_level = logLevel,
            log_category = logCategory,
            message = message,
            context = EnrichContextWithCadPlatform(context, cadPlatform, computerIdTier),
            equipment_info = (string?)null
        });
    }

    /// <summary>
    /// Injects <c>"cad_platform"</c> and (when supplied) <c>"computer_id_tier"</c> into the
    /// context object. When context is null, produces a minimal
    /// <c>{"cad_platform":"...", ["computer_id_tier":"..."]}</c> object. When context
    /// serializes to a JSON object, the platform plus optional fields are added alongside
    /// existing fields. Any other shape is wrapped as <c>original</c>. Failures during
    /// context round-trip fall back to the original context unchanged.
    /// </summary>
    internal static object? EnrichContextWithCadPlatform(object? context, string cadPlatform, string? computerIdTier = null)
    {
        try
        {
            // Null context → minimal object always carries cad_platform; computer_id_tier
            // included when supplied.
            if (context == null)
            {
                return string.IsNullOrEmpty(computerIdTier)
                    ? (object)new { cad_platform = cadPlatform }
                    : new { cad_platform = cadPlatform, computer_id_tier = computerIdTier };
            }

            // Serialize the context to a JsonNode for generic object/JsonNode handling
            var node = JsonSerializer.SerializeToNode(context);

            if (node is JsonObject jo)
            {
                // Inject cad_platform as an additional field
                jo["cad_platform"] = cadPlatform;
                // Only set computer_id_tier when non-null/non-empty so the wire shape is
                // unchanged for callers that don't know about the tier.
                if (!string.IsNullOrEmpty(computerIdTier))
                {
                    jo["computer_id_tier"] = computerIdTier;
                }
                return jo;
            }

            // Context was a non-object node (array, etc.) — preserve original
            return string.IsNullOrEmpty(computerIdTier)
                ? (object)new { original = node, cad_platform = cadPlatform }
                : new { original = node, cad_platform = cadPlatform, computer_id_tier = computerIdTier };
        }
        catch
        {
            return context;
        }
    }

    private string ResolveActivationKeyRaw()
    {
        try { return _context.ActivationKey ?? string.Empty; }
        catch { return string.Empty; }
    }

    private bool ResolveIsLicensed()
    {
        try { return _context.IsLicensed; }
        catch { return false; }
    }

    private static string SafeGet(System.Func<string> get)
    {
        try { return get() ?? "unknown"; }
        catch { return "unknown"; }
    }

    private static string? SafeGetNullable(System.Func<string?> get)
    {
        try { return get(); }
        catch { return null; }
    }
}

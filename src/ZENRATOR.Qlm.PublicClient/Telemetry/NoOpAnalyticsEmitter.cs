/*
 * Discards every analytics event: EmitAsync ignores its arguments and returns an already-completed
 * task, and the shared Instance lets callers reuse one stateless object.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENRATOR.Qlm.PublicClient.Telemetry;

/// <summary>
/// No-op default for <see cref="IAnalyticsEmitter"/>.
/// </summary>
public sealed class NoOpAnalyticsEmitter : IAnalyticsEmitter
{
    public static readonly NoOpAnalyticsEmitter Instance = new NoOpAnalyticsEmitter();

    public Task EmitAsync(
        string kind,
        IReadOnlyDictionary<string, string> attributes,
        CancellationToken ct = default)
        => Task.CompletedTask;
}

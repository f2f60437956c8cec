/*
 * Covers three transport pieces. The event-record builder turns a log entry into JSON with
 * computer and licence context. The file-backed SubmissionBuffer queues records oldest first under
 * a byte cap and sets records aside in a dead subfolder. LogsClient registers an install seed and
 * maps HTTP statuses from a loopback server to outcome kinds. Each test works in its own temporary
 * folder, which Dispose deletes recursively.
 */
using System.Text.Json;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Tests.Transport;

public sealed class TransportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh folder and buffers never
    /// share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zenrator-buffer-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Event_record_carries_the_context_and_enriches_the_caller_context()
    {
        // The default context supplies no licence or tier data, so the record must carry a null
        // activation key and nothing but cad_platform in its context.
        var plain = new LogEventRecordBuilder(new FixedId(), new DefaultLogSubmissionContext());
        var tiered = new LogEventRecordBuilder(new FixedId(), new TieredContext());

        using var bare = JsonDocument.Parse(plain.BuildEventRecord("INFO", "Cat", "hello", "2026-01-01T00:00:00Z", null));
        // The anonymous object is the caller's context. The tiered context must add cad_platform
        // and computer_id_tier to it without dropping SessionId.
        using var rich = JsonDocument.Parse(tiered.BuildEventRecord("WARN", "Cat", "hi", "t", new { SessionId = "s1" }));

        var root = bare.RootElement;
        Assert.Equal("v2.0", root.GetProperty("schema_version").GetString());
        Assert.Equal("PC-1", root.GetProperty("computer_id").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("activation_key").ValueKind);
        // Comparing raw text pins the default context to exactly one key.
        Assert.Equal("""{"cad_platform":"unknown"}""", root.GetProperty("context").GetRawText());
        Assert.Equal("KEY", rich.RootElement.GetProperty("activation_key").GetString());
        Assert.True(rich.RootElement.GetProperty("is_licensed").GetBoolean());
        var context = rich.RootElement.GetProperty("context");
        Assert.Equal("s1", context.GetProperty("SessionId").GetString());
        Assert.Equal("AutoCAD", context.GetProperty("cad_platform").GetString());
        Assert.Equal("WmiHardware", context.GetProperty("computer_id_tier").GetString());
    }

    [Fact]
    public void Buffer_peeks_oldest_first_within_the_cap_and_never_returns_dead_letters()
    {
        // With a 10-byte cap, "one" and "two" (5 bytes each with quotes) fill it exactly. Adding
        // the 7-byte "three" would exceed it, so a batch of 10 still stops at two records.
        var options = new LicensingTransportOptions { BufferDirectory = _folder, MaxBufferBytes = 10 };
        var buffer = new SubmissionBuffer(options);
        buffer.Append("\"one\"");
        buffer.Append("\"two\"");
        buffer.Append("\"three\"");

        Assert.Equal(new[] { "\"one\"" }, buffer.PeekBatch(1).Select(b => b.Json));
        Assert.Equal(new[] { "\"one\"", "\"two\"" }, buffer.PeekBatch(10).Select(b => b.Json));

        // Raising the cap and opening a new buffer over the same folder shows that all three
        // appends were written to disk.
        options.MaxBufferBytes = 1024;
        var reopened = new SubmissionBuffer(options);
        var all = reopened.PeekBatch(10);
        Assert.Equal(3, all.Count);
        // One record is deleted as sent and one is moved to dead. Only the untouched third record
        // is still returned by PeekBatch.
        reopened.DeleteFiles(new[] { all[0].Path });
        reopened.MoveToDead(new[] { all[1].Path });
        Assert.Equal(new[] { "\"three\"" }, reopened.PeekBatch(10).Select(b => b.Json));
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "dead")));
    }

    [Fact]
    public async Task Logs_client_registers_the_seed_and_maps_each_submit_status()
    {
        // Replies are used in request order. 201 answers the first real registration and 500 the
        // second; the remaining six statuses answer the submits.
        var statuses = new Queue<int>(new[] { 201, 500, 200, 400, 403, 429, 404, 503 });
        using var server = new LoopbackServer(_ => new Reply(statuses.Dequeue()));
        var seeds = new InMemoryInstallSeedStore();
        var options = new LicensingTransportOptions { BaseAddress = server.BaseAddress.ToString() };
        var client = new LogsClient(options, seeds);

        // With no seed stored, registration returns false without sending any request.
        Assert.False(await client.RegisterInstallAsync("KEY", "", default));
        Assert.Empty(server.Requests);
        seeds.SetSeedHex("abc123");
        Assert.True(await client.RegisterInstallAsync("KEY", "", default));
        Assert.False(await client.RegisterInstallAsync("KEY", "", default));
        var registration = server.Requests.First();
        Assert.Equal("/v1/logs/installs", registration.Path);
        Assert.Contains("\"seedHex\":\"abc123\"", registration.Body);

        var kinds = new List<LogsClient.EventsOutcome>();
        // The six submits meet 200, 400, 403, 429, 404 and 503 in turn, giving Ok, BadRequest,
        // Unauthorized, RateLimited, Other and ServerError.
        for (var i = 0; i < 6; i++)
        {
            kinds.Add(await client.SubmitEventsAsync("[]", default));
        }

        Assert.Equal(
            new[]
            {
                LogsClient.EventsOutcomeKind.Ok, LogsClient.EventsOutcomeKind.RejectBadRequest,
                LogsClient.EventsOutcomeKind.RejectUnauthorized, LogsClient.EventsOutcomeKind.RejectRateLimited,
                LogsClient.EventsOutcomeKind.RejectOther, LogsClient.EventsOutcomeKind.ServerError,
            },
            kinds.Select(k => k.Kind));
        Assert.Equal(503, kinds[^1].HttpStatus);
        // Event submits carry the stored seed in the install-seed header.
        Assert.Equal("abc123", server.Requests.Last().Headers[LogsClient.InstallSeedHeaderName]);

        // Once the server is disposed, the connection fails and the submit is reported as
        // TransportFailure with HTTP status 0.
        server.Dispose();
        Assert.Equal(new LogsClient.EventsOutcome(LogsClient.EventsOutcomeKind.TransportFailure, 0), await client.SubmitEventsAsync("[]", default));
    }

    private sealed class FixedId : IComputerIdProvider
    {
        public string GetComputerId() => "PC-1";
    }

    /// <summary>
    /// Implements both context interfaces so the builder can read the tier, licence key and
    /// platform from one object.
    /// </summary>
    private sealed class TieredContext : ILogSubmissionContext, IComputerIdTierContext
    {
        public string ProductCode => "P";
        public string SoftwareVersion => "1";
        public string HostApplication => "H";
        public string HostVersion => "2";
        public string CadPlatform => "AutoCAD";
        public string? ActivationKey => "KEY";
        public bool IsLicensed => true;
        public string? ComputerIdTier => "WmiHardware";
    }
}

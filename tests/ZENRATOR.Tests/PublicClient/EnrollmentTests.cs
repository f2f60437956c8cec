/*
 * Checks install enrollment against the loopback server: the enrollment client's request body and
 * refusal mapping, and the seed source that serves a stored credential or enrolls on a miss. The
 * source reads the clock in _now, so tests step time forward to cross cooldown and Retry-After
 * limits without waiting. Its request factory records each attempt kind in _kinds.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENRATOR.Qlm.PublicClient.Auth;
using ZENRATOR.Qlm.PublicClient.DependencyInjection;

namespace ZENRATOR.Tests.PublicClient;

public sealed class EnrollmentTests
{
    private DateTimeOffset _now = DateTimeOffset.UnixEpoch;
    private readonly List<EnrollmentAttemptKind> _kinds = new();

    private static IInstallEnrollmentClient EnrollmentClient(LoopbackServer server) =>
        new ServiceCollection()
            .AddZenratorQlmInstallEnrollmentClient(o => o.BaseAddress = server.BaseAddress)
            .BuildServiceProvider()
            .GetRequiredService<IInstallEnrollmentClient>();

    /// <summary>
    /// The factory adds the activation key only for a ResumeWithTriple attempt, so a resumed
    /// request can be told from the initial one by its body.
    /// </summary>
    private EnrollOnMissInstallSeedSource Source(LoopbackServer server, MemoryStore? store = null) =>
        new(store ?? new MemoryStore(), EnrollmentClient(server), (kind, _) =>
        {
            _kinds.Add(kind);
            return Task.FromResult(new EnrollmentRequest("install-1", ZenratorCompany.Zenrator, kind == EnrollmentAttemptKind.ResumeWithTriple ? "KEY" : null));
        }, new EnrollOnMissOptions { Clock = () => _now });

    [Fact]
    public async Task Enrollment_client_posts_a_fresh_lowercase_seed_and_reports_the_seat_refusal()
    {
        using var server = new LoopbackServer();

        // The body must hold a 64-digit lowercase hex seed, the company as CSS and the app as nlm,
        // and no computerKey. The 403 maps to RequiresQlmSeat.
        var outcome = await EnrollmentClient(server).EnrollAsync(new EnrollmentRequest("install-1", ZenratorCompany.Css, null, "", "nlm"), default);

        Assert.False(outcome.Succeeded);
        Assert.True(outcome.RequiresQlmSeat);
        var body = Assert.Single(server.Requests).Body;
        Assert.Matches("\"seedHex\":\"[0-9a-f]{64}\"", body);
        Assert.Contains("\"company\":\"CSS\"", body);
        Assert.Contains("\"app\":\"nlm\"", body);
        Assert.DoesNotContain("computerKey", body);
    }

    [Fact]
    public async Task Seed_source_serves_a_stored_seed_without_contacting_the_server()
    {
        using var server = new LoopbackServer();
        var stored = new InstallCredential("install-1", new byte[32]);

        // A stored credential comes back as the same instance and no request is sent.
        Assert.Same(stored, await Source(server, new MemoryStore { Credential = stored }).GetAsync(default));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Seat_refusal_opens_a_cooldown_that_holds_until_it_expires()
    {
        using var server = new LoopbackServer();
        var source = Source(server);

        await Assert.ThrowsAsync<QlmSeatRequiredException>(() => source.GetAsync(default));
        // Four minutes after the refusal a call still throws without a new request. Two more
        // minutes (six in all) pass the cooldown, and the next call reaches the server again.
        _now += TimeSpan.FromMinutes(4);
        await Assert.ThrowsAsync<QlmSeatRequiredException>(() => source.GetAsync(default));
        Assert.Single(server.Requests);

        _now += TimeSpan.FromMinutes(2);
        await Assert.ThrowsAsync<QlmSeatRequiredException>(() => source.GetAsync(default));
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task Rate_limit_holds_for_its_retry_after()
    {
        // With Retry-After 30, at 20 seconds the source throws without a request, and at 31
        // seconds it tries again.
        using var server = new LoopbackServer(_ => new Reply(429, """{"code":"RATE_LIMITED"}""", "30"));
        var source = Source(server);

        var first = await Assert.ThrowsAsync<InstallEnrollmentException>(() => source.GetAsync(default));
        Assert.Equal(("RATE_LIMITED", 429), (first.FailureCode, first.StatusCode));
        _now += TimeSpan.FromSeconds(20);
        await Assert.ThrowsAsync<InstallEnrollmentException>(() => source.GetAsync(default));
        Assert.Single(server.Requests);
        _now += TimeSpan.FromSeconds(11);
        await Assert.ThrowsAsync<InstallEnrollmentException>(() => source.GetAsync(default));
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task Conflict_resumes_once_with_the_triple_unless_the_factory_cannot_say_so()
    {
        var conflict = true;
        // The first request gets 409 ENROLLMENT_CONFLICT and later ones the normal refusal. The
        // flag works because the server handles requests one after another.
        using var server = new LoopbackServer(r =>
        {
            if (conflict) { conflict = false; return new Reply(409, """{"code":"ENROLLMENT_CONFLICT"}"""); }
            return LoopbackServer.Refuse(r);
        });

        await Assert.ThrowsAsync<QlmSeatRequiredException>(() => Source(server).GetAsync(default));
        Assert.Equal(new[] { EnrollmentAttemptKind.Initial, EnrollmentAttemptKind.ResumeWithTriple }, _kinds);
        Assert.Contains("\"activationKey\":\"KEY\"", server.Requests.Last().Body);

        conflict = true;
        // Built with a one-argument factory and no options, this source does not resume. The
        // conflict is thrown as terminal after a single, third request.
        var legacy = new EnrollOnMissInstallSeedSource(new MemoryStore(), EnrollmentClient(server),
            _ => Task.FromResult(new EnrollmentRequest("install-1", ZenratorCompany.SyroTo)));
        var terminal = await Assert.ThrowsAsync<InstallEnrollmentException>(() => legacy.GetAsync(default));
        Assert.Equal(("ENROLLMENT_CONFLICT", 409), (terminal.FailureCode, terminal.StatusCode));
        Assert.Equal(3, server.Requests.Count);
    }

    /// <summary>
    /// An in-memory store: TryReadAsync returns whatever Credential holds, which is null until set.
    /// </summary>
    private sealed class MemoryStore : IInstallSeedStore
    {
        public InstallCredential? Credential { get; set; }

        public Task<InstallCredential?> TryReadAsync(CancellationToken ct) => Task.FromResult(Credential);

        public Task SaveAsync(InstallCredential credential, CancellationToken ct)
        {
            Credential = credential;
            return Task.CompletedTask;
        }
    }
}

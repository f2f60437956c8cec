/*
 * Tests the public licence HTTP client built by AddZenratorQlmPublicClient against the loopback
 * server. It covers which auth headers each request carries, how the licensing HMAC is formed, and
 * how statuses map to results or PublicClientHttpException. It also covers which verbs retry, how
 * analytics are hashed or dropped, and where the base address comes from. Helper types at the end
 * supply a fixed seed, a failing computer id, a response-keeping handler and a recording emitter.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Qlm.Contracts.Headers;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Auth;
using ZENRATOR.Qlm.PublicClient.DependencyInjection;
using ZENRATOR.Qlm.PublicClient.Dtos;
using ZENRATOR.Qlm.PublicClient.Telemetry;
using ZENRATOR.Qlm.PublicClient.Transport;

namespace ZENRATOR.Tests.PublicClient;

public sealed class PublicClientTests
{
    /// <summary>
    /// Test services are registered first, then the client with the loopback address. configure
    /// runs after BaseAddress is set, so a test can still override it.
    /// </summary>
    private static IQlmPublicClient Client(LoopbackServer server, Action<PublicClientOptions> configure, Action<IServiceCollection>? before = null)
    {
        var services = new ServiceCollection();
        before?.Invoke(services);
        services.AddZenratorQlmPublicClient(o =>
        {
            o.BaseAddress = server.BaseAddress;
            configure(o);
        });
        return services.BuildServiceProvider().GetRequiredService<IQlmPublicClient>();
    }

    [Fact]
    public async Task Registered_client_sends_with_the_encryption_key_and_maps_the_refusal()
    {
        using var server = new LoopbackServer();
        var client = Client(server, o => o.UseEncryptionKey("secret"));

        var ex = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLicenseInfoAsync("KEY"));

        Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        Assert.Contains(LoopbackServer.RefusalMessage, ex.RawResponseBody);
        var request = Assert.Single(server.Requests);
        Assert.Equal("/v27/public/license/info", request.Path);
        // The expected EncryptionKey header is the uppercase hex SHA-512 of the key followed by
        // the current UTC date as yyyyMMdd.
        var expected = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(
            "secret" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture))));
        Assert.Equal(expected, request.Headers["EncryptionKey"]);
        Assert.Contains("\"activationKey\":\"KEY\"", request.Body);
    }

    [Fact]
    public async Task Licensing_hmac_signs_method_path_timestamp_and_body_once_per_attempt()
    {
        using var server = new LoopbackServer();
        // Seed bytes 1 to 32 and a fixed clock at 1800000000 seconds make the signature
        // reproducible.
        var seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var credential = new InstallCredential("install-1", seed);
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var client = Client(server, o => o.UseLicensingHmac(new FixedSeedSource(credential), new LicensingHmacOptions { Clock = () => now }));

        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.ListSeatsAsync("KEY"));

        var request = Assert.Single(server.Requests);
        // The signed text is method, path, Unix timestamp and the lowercase hex SHA-256 of the
        // body, joined by newlines. The signature is the lowercase hex HMAC-SHA256 of that text,
        // keyed by the seed.
        var canonical = $"POST\n/v27/public/seat/list\n1800000000\n{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.Body))).ToLowerInvariant()}";
        Assert.Equal("install-1", request.Headers[LicensingHmacAuthenticator.InstallIdHeaderName]);
        Assert.Equal("1800000000", request.Headers[LicensingHmacAuthenticator.TimestampHeaderName]);
        Assert.Equal(
            Convert.ToHexString(HMACSHA256.HashData(seed, Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant(),
            request.Headers[LicensingHmacAuthenticator.SignatureHeaderName]);

        // A replayed request keeps exactly one copy of each header.
        var authenticator = new LicensingHmacAuthenticator(new FixedSeedSource(credential));
        // Signing the same message twice must leave one signature header, so headers are replaced
        // rather than appended.
        var message = new HttpRequestMessage(HttpMethod.Post, "/x");
        await authenticator.AuthenticateAsync(message, default);
        await authenticator.AuthenticateAsync(message, default);
        Assert.Single(message.Headers.GetValues(LicensingHmacAuthenticator.SignatureHeaderName));
    }

    [Fact]
    public async Task Licensed_headers_ride_only_on_licensed_requests_and_identification_routes_go_unauthenticated()
    {
        using var server = new LoopbackServer();
        var client = Client(server, o => o.UseEncryptionKey("secret"));

        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetEntitledVersionAsync(new EntitledVersionRequest("KEY-1", 2, 27, 0)));
        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLicenseInfoAsync("KEY-1"));
        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLatestVersionAsync(new LatestVersionRequest(2, 27, 0)));

        var requests = server.Requests.ToArray();
        // Only the entitled-version request carries ActivationKey as a header. License info
        // carries EncryptionKey but not ActivationKey, latest version carries no EncryptionKey,
        // and all three carry a session id.
        Assert.Equal("KEY-1", requests[0].Headers["ActivationKey"]);
        Assert.Null(requests[1].Headers["ActivationKey"]);
        Assert.All(requests, r => Assert.NotNull(r.Headers[ZenratorHeaderNames.SessionId]));
        Assert.NotNull(requests[1].Headers["EncryptionKey"]);
        Assert.Equal("/v27/public/version/latest", requests[2].Path);
        Assert.Null(requests[2].Headers["EncryptionKey"]);
    }

    [Fact]
    public async Task A_failing_computer_id_is_sent_empty_and_logged_once_and_the_legacy_version_stamped_on_request()
    {
        using var server = new LoopbackServer();
        var log = new CapturingLoggerProvider();
        // The computer-id provider throws on every call. Across two requests the test expects one
        // Error row and an empty computer-id header. With StampLegacyLmVersion set, the legacy
        // version header must equal the version header.
        var client = Client(server, o => { o.UseEncryptionKey("s"); o.StampLegacyLmVersion = true; }, s =>
        {
            s.AddLogging(b => b.AddProvider(log));
            s.AddSingleton<IComputerIdProvider>(new FailingId());
        });

        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLicenseInfoAsync("KEY"));
        await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLicenseInfoAsync("KEY"));

        var request = server.Requests.First();
        Assert.Equal("", request.Headers[ZenratorHeaderNames.ComputerId]);
        Assert.Equal(request.Headers[ZenratorHeaderNames.QlmVersion], request.Headers[ZenratorHeaderNames.LegacyLmVersion]);
        var error = Assert.Single(log.Rows, r => r.Level == LogLevel.Error);
        Assert.Contains("InvalidOperationException: no hardware", error.Message);
    }

    [Fact]
    public async Task Responses_map_to_results_or_exceptions_by_status()
    {
        // Replies are used in order, one per call below: 429 with Retry-After 7, then 401, 404,
        // 502, and 200 with a body that is not JSON.
        var replies = new Queue<Reply>(new[]
        {
            new Reply(429, "", "7"),
            new Reply(401, "{}"),
            new Reply(404, "no such route"),
            new Reply(502, "bad gateway"),
            new Reply(200, "not json"),
        });
        using var server = new LoopbackServer(_ => replies.Dequeue());
        var client = Client(server, o => o.UseEncryptionKey("secret"));

        // A 429 becomes a failed result, not an exception, and its message includes the
        // Retry-After value.
        var limited = await client.PublishFloatingLicenseLocationAsync("KEY", "C:\\pool.xml");
        Assert.False(limited.Success);
        Assert.Equal("Rate limited (HTTP 429). Retry-After: 7", limited.ErrorMessage);

        // A 401 throws, carrying its status.
        var unauthorized = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.DeactivateSeatAsync(new SeatDeactivateRequest("K", "C", "CK", "T", "e@x")));
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);

        // A 404 becomes a failed result whose message names the status, not an exception.
        var notFound = await client.ActivateFloatingAsync(new ActivateFloatingRequest("K", "C", 2, 27, 0));
        Assert.False(notFound.Success);
        Assert.Contains("HTTP 404", notFound.ErrorMessage);

        // A 502 throws with BadGateway.
        var serverError = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.ActivateComputerBoundAsync(new ActivateComputerRequest("K", "C", "N", "Q", "P")));
        Assert.Equal(HttpStatusCode.BadGateway, serverError.StatusCode);

        // A 200 whose body is not JSON throws a parse error.
        var badJson = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.PublishFloatingLicenseLocationAsync("KEY", "C:\\pool.xml"));
        Assert.StartsWith("Failed to parse response JSON", badJson.Message);

        // A body still arriving is read in full before the response is disposed.
        var body = new System.IO.Pipelines.Pipe();
        var pending = QlmPublicClientHttp.ReadAllAndDispose(new HttpResponseMessage { Content = new StreamContent(body.Reader.AsStream()) });
        await body.Writer.WriteAsync(Encoding.UTF8.GetBytes("late body"));
        await body.Writer.CompleteAsync();
        await pending;
    }

    [Fact]
    public async Task Read_verbs_retry_transient_failures_and_activation_verbs_try_once()
    {
        var first = true;
        // The first request gets 503 and later ones the refusal. first is reset before the
        // activation call so that call also meets a 503.
        using var server = new LoopbackServer(r =>
        {
            if (first) { first = false; return new Reply(503, "busy"); }
            return LoopbackServer.Refuse(r);
        });
        var responses = new List<HttpResponseMessage>();
        var client = Client(server, o => o.UseEncryptionKey("secret"),
            s => s.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new KeptResponses(responses))));

        // The maintenance date read retries after the 503 and ends with the second attempt's 403:
        // two requests.
        var read = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetMaintenanceRenewalDateAsync("KEY"));
        Assert.Equal(HttpStatusCode.Forbidden, read.StatusCode);
        Assert.Equal(2, server.Requests.Count);
        // The failed attempt's response is disposed before the retry, so its connection is let go.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => responses[0].Content.ReadAsStringAsync());

        first = true;
        // An activation verb is not retried: the 503 comes back as the exception and only one
        // request is added, three in all.
        var activation = await Assert.ThrowsAsync<PublicClientHttpException>(() => client.ActivateFloatingAsync(new ActivateFloatingRequest("K", "C", 2, 27, 0)));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, activation.StatusCode);
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task Analytics_are_emitted_with_hashed_identity_unless_routed_to_no_op()
    {
        using var server = new LoopbackServer();
        var emitter = new RecordingEmitter();
        // The attributes hold the computer id under computerid and a seat count. The emitted
        // attributes must drop the computer id, keep seats, and carry the key only as the first
        // eight lowercase hex digits of its SHA-256.
        var request = new PublishAnalyticsRequest("KEY", "CK", "PC-1", new Dictionary<string, string>
        {
            ["computerid"] = "PC-1",
            ["seats"] = "3",
        });

        await Client(server, o => o.UseEncryptionKey("s"), s => s.AddSingleton<IAnalyticsEmitter>(emitter)).PublishAnalyticsAsync(request);
        // With AnalyticsRouting.NoOp the second call emits nothing, so exactly one event is
        // recorded. Neither call sends an HTTP request.
        await Client(server, o => { o.UseEncryptionKey("s"); o.AnalyticsRouting = AnalyticsRouting.NoOp; }, s => s.AddSingleton<IAnalyticsEmitter>(emitter)).PublishAnalyticsAsync(request);

        var (kind, attributes) = Assert.Single(emitter.Events);
        Assert.Equal("PublishAnalytics", kind);
        Assert.Equal(Convert.ToHexString(SHA256.HashData("KEY"u8.ToArray()))[..8].ToLowerInvariant(), attributes["ActivationKey.sha256-8"]);
        Assert.Equal("3", attributes["seats"]);
        Assert.DoesNotContain("computerid", attributes.Keys);
        Assert.DoesNotContain(attributes.Values, v => v == "PC-1" || v == "KEY");
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Base_address_falls_back_to_the_environment_and_rejects_a_bad_one()
    {
        using var server = new LoopbackServer();
        const string Variable = "ZENRATOR_QLM_PUBLIC_BASE_URL";
        try
        {
            // With no BaseAddress in options the environment variable supplies it. An unparseable
            // value makes registration itself throw, and so does having neither the variable nor
            // an option.
            Environment.SetEnvironmentVariable(Variable, server.BaseAddress.ToString());
            var services = new ServiceCollection().AddZenratorQlmPublicClient(o => o.UseEncryptionKey("s"));
            var client = services.BuildServiceProvider().GetRequiredService<IQlmPublicClient>();
            await Assert.ThrowsAsync<PublicClientHttpException>(() => client.GetLicenseInfoAsync("KEY"));
            Assert.Single(server.Requests);

            Environment.SetEnvironmentVariable(Variable, "not a uri");
            Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddZenratorQlmPublicClient(o => o.UseEncryptionKey("s")));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, null);
        }

        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddZenratorQlmPublicClient(_ => { }));
    }

    /// <summary>
    /// Returns the same credential on every call without storing or enrolling.
    /// </summary>
    internal sealed class FixedSeedSource(InstallCredential credential) : IInstallSeedSource
    {
        public Task<InstallCredential> GetAsync(CancellationToken ct) => Task.FromResult(credential);
    }

    /// <summary>Keeps every response the client receives.</summary>
    private sealed class KeptResponses(List<HttpResponseMessage> responses) : DelegatingHandler
    {
        /// <summary>
        /// Sits in the client's handler chain and keeps each response object, so the test can later
        /// check that the failed attempt's response was disposed.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            responses.Add(response);
            return response;
        }
    }

    private sealed class FailingId : IComputerIdProvider
    {
        /// <summary>
        /// Throws on every call, so the client's handling of a failing computer id can be observed.
        /// </summary>
        public string GetComputerId() => throw new InvalidOperationException("no hardware");
    }

    private sealed class RecordingEmitter : IAnalyticsEmitter
    {
        /// <summary>
        /// Keeps each emitted kind and attribute dictionary exactly as passed.
        /// </summary>
        public List<(string Kind, IReadOnlyDictionary<string, string> Attributes)> Events { get; } = new();

        public Task EmitAsync(string kind, IReadOnlyDictionary<string, string> attributes, CancellationToken ct = default)
        {
            Events.Add((kind, attributes));
            return Task.CompletedTask;
        }
    }
}

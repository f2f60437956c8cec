// Example: the libraries used the way their callers use them, against the servers named by
// ZENRATOR_QLM_PUBLIC_BASE_URL (licence server) and ZENRATOR_INGEST_BASE_URL (log ingestion).
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using QlmLicenseLib;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.Auth;
using ZENRATOR.Qlm.PublicClient.DependencyInjection;
using ZENRATOR.Qlm.PublicClient.Dtos;
using ZENRATOR.Qlm.PublicClient.Transport;
using ZENRATOR.Qlm.PublicClient.Wmi;
using ZENRATOR.Qlm.Runtime;

// Runs the licensing client libraries against the servers as one sequence of top-level steps. A
// public client set up with an encryption key asks for licence info and a floating activation, and
// a second client signs its requests with HMAC from an enrolled seed. The computer id and the
// latest QLM version are then printed, and a log record is buffered in a temporary directory and
// submitted. The four calls wrapped in Try print their failure and let later steps run, but the
// log registration and submission are not wrapped.
const string Key = "EXAMPLE-ACTIVATION-KEY-0001";
var wmi = new WmiComputerIdProvider();

// The public client, base address from ZENRATOR_QLM_PUBLIC_BASE_URL.
var client = new ServiceCollection()
    .AddZenratorQlmPublicClient(o => o.UseEncryptionKey(Environment.GetEnvironmentVariable("ZENRATOR_QLM_ENCRYPTION_KEY") ?? "example-key"))
    .BuildServiceProvider()
    .GetRequiredService<IQlmPublicClient>();
await Try("licence info", () => client.GetLicenseInfoAsync(Key));
await Try("floating activation", () => client.ActivateFloatingAsync(new ActivateFloatingRequest(Key, wmi.GetComputerId(), 2, 27, 0)));

// The HMAC transport, enrolling on the first request.
var enrollment = new ServiceCollection()
    .AddZenratorQlmInstallEnrollmentClient()
    .BuildServiceProvider()
    .GetRequiredService<IInstallEnrollmentClient>();
// The request factory passes the activation key only on a ResumeWithTriple attempt and null on
// every other attempt, and each request gets a new GUID.
var seedSource = new EnrollOnMissInstallSeedSource(
    new MemorySeedStore(),
    enrollment,
    (kind, _) => Task.FromResult(new EnrollmentRequest(Guid.NewGuid().ToString("D"), ZenratorCompany.Zenrator, kind == EnrollmentAttemptKind.ResumeWithTriple ? Key : null)));
var signed = new ServiceCollection()
    .AddZenratorQlmPublicClient(o => o.UseLicensingHmac(seedSource))
    .BuildServiceProvider()
    .GetRequiredService<IQlmPublicClient>();
await Try("HMAC-signed licence info", () => signed.GetLicenseInfoAsync(Key));

Console.WriteLine($"computer id: {wmi.GetComputerId()} (tier {wmi.ResolvedTier})");

var licenceServer = new Uri(Environment.GetEnvironmentVariable("ZENRATOR_QLM_PUBLIC_BASE_URL") ?? PublicClientOptions.Default.ToString());
await Try("QLM latest version", () => new QlmVersionClient(new QlmLicense()).GetLatestVersionAsync(licenceServer, 2, 27, 0));

// Log transport: build a record, buffer it, register the install and submit the buffered batch.
var transport = new LicensingTransportOptions
{
    BufferDirectory = Directory.CreateTempSubdirectory("zenrator-example-buffer-").FullName,
};
// The ingest server is taken from the environment when it is set, and otherwise the options' own
// default address is kept.
transport.BaseAddress = Environment.GetEnvironmentVariable("ZENRATOR_INGEST_BASE_URL") ?? transport.BaseAddress;
var buffer = new SubmissionBuffer(transport);
buffer.Append(new LogEventRecordBuilder(wmi, new DefaultLogSubmissionContext())
    .BuildEventRecord("INFO", "Example", "Example record", DateTime.UtcNow.ToString("o"), new { example = true }));
var seeds = new InMemoryInstallSeedStore();
// 20 random bytes give a 40-character lowercase hex seed for signing the log requests.
seeds.SetSeedHex(Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant());
var logs = new LogsClient(transport, seeds);
Console.WriteLine($"install registered: {await logs.RegisterInstallAsync(Key, string.Empty, CancellationToken.None)}");
var batch = buffer.PeekBatch(100);
// Each buffered record's JSON is joined into one array, so records a and b are sent as "[a,b]" and
// an empty batch is sent as "[]".
var outcome = await logs.SubmitEventsAsync("[" + string.Join(",", batch.Select(b => b.Json)) + "]", CancellationToken.None);
Console.WriteLine($"submitted {batch.Count} record(s): {outcome.Kind} (HTTP {outcome.HttpStatus})");
// The batch files are deleted only on an Ok outcome, so a failed submission leaves them in the
// buffer directory.
if (outcome.Kind == LogsClient.EventsOutcomeKind.Ok)
{
    buffer.DeleteFiles(batch.Select(b => b.Path));
}

// Prints the result's string form, or the status code and raw body of a PublicClientHttpException,
// or the type and message of any other exception, and never rethrows.
static async Task Try<T>(string what, Func<Task<T>> call)
{
    try
    {
        Console.WriteLine($"{what}: {await call()}");
    }
    catch (PublicClientHttpException ex)
    {
        Console.WriteLine($"{what}: refused, HTTP {(int?)ex.StatusCode}: {ex.RawResponseBody}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{what}: refused: {ex.GetType().Name}: {ex.Message}");
    }
}

/// <summary>
/// Holds a single credential in memory, replaced on each save and lost when the process exits.
/// Reads return null until the first save.
/// </summary>
internal sealed class MemorySeedStore : ZENRATOR.Qlm.PublicClient.Auth.IInstallSeedStore
{
    private InstallCredential? _credential;

    public Task<InstallCredential?> TryReadAsync(CancellationToken ct) => Task.FromResult(_credential);

    public Task SaveAsync(InstallCredential credential, CancellationToken ct)
    {
        _credential = credential;
        return Task.CompletedTask;
    }
}

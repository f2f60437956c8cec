using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.Ui;

namespace ZENRATOR.Tests;

/// <summary>
/// The NLM container as the program builds it (<c>AddZenratorNetworkLicenseManagerUi</c>, less the two
/// windows, whose WPF base types cannot load here), its data folder in a temporary folder and its
/// licence server on a loopback server that refuses every request.
/// </summary>
public sealed class NlmHost : IDisposable
{
    /// <param name="root">The data folder of an earlier host, to start the program again on it.</param>
    /// <param name="licence">The licence server's answer; by default every request is refused.</param>
    public NlmHost(Func<RecordedRequest, Reply>? ingestion = null, Action<IServiceCollection>? before = null, string? root = null, Func<RecordedRequest, Reply>? licence = null)
    {
        LicenceServer = new LoopbackServer(licence);
        // Passing an earlier host's root starts a second host on the same data.
        Root = root ?? Directory.CreateTempSubdirectory("zenrator-nlm-").FullName;
        NwProgramDataPaths.Root = Root;
        Ingestion = new LoopbackServer(ingestion ?? (_ => new Reply(200)));
        // The variable is set only around registration and cleared before building, so the
        // ingestion address must be taken while registering. Clearing it keeps it from reaching
        // other tests.
        Environment.SetEnvironmentVariable("ZENRATOR_INGEST_BASE_URL", Ingestion.BaseAddress.ToString());
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(Log));
        // These registrations come first. Where the later call adds the same service,
        // GetRequiredService returns the later one.
        before?.Invoke(services);
        services.AddNetworkLicenseManagerViewModels(o =>
        {
            o.QlmPublicBaseAddress = LicenceServer.BaseAddress.ToString();
            o.LogDirectory = Root;
        });
        Environment.SetEnvironmentVariable("ZENRATOR_INGEST_BASE_URL", null);
        Services = services.BuildServiceProvider();
    }

    public string Root { get; }

    public LoopbackServer LicenceServer { get; }

    public LoopbackServer Ingestion { get; }

    public CapturingLoggerProvider Log { get; } = new();

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Writes a file under the data folder and returns its path.</summary>
    public string File(string name, string content)
    {
        var path = Path.Combine(Root, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Waits up to five seconds for <paramref name="condition"/>.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // 100 checks × 50 ms = 5 s. The final assert checks once more, so a timeout fails the
        // test.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        // The container is disposed before the servers close and the folder is removed.
        Services.Dispose();
        LicenceServer.Dispose();
        Ingestion.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // A debounced background validation may still be writing its log row.
        }
    }
}

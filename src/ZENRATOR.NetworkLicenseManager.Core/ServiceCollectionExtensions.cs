/*
 * Wires the activator into a dependency-injection container in one call. It builds the options
 * from the caller's delegate and configures the licence-server client with an address and signing
 * key. It then copies the client's resolved address back into those same options and registers the
 * log transport, the version client and the activation services. Most registrations use TryAdd, so
 * a service the caller registered earlier is kept; the options instance is added unconditionally.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using QlmLicenseLib;
using ZENRATOR.Analytics.Client;
using ZENRATOR.Licensing.Transport;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Core.Licensing;
using ZENRATOR.NetworkLicenseManager.Core.Telemetry;
using ZENRATOR.NetworkLicenseManager.Core.Web;
using ZENRATOR.NetworkLicenseManager.ProductRegistry;
using ZENRATOR.Qlm.PublicClient;
using ZENRATOR.Qlm.PublicClient.DependencyInjection;
using ZENRATOR.Qlm.PublicClient.Telemetry;
using ZENRATOR.Qlm.PublicClient.Wmi.DependencyInjection;
using ZENRATOR.Qlm.Runtime;

namespace ZENRATOR.NetworkLicenseManager.Core;

public static class ServiceCollectionExtensions
{
    /// <summary>The communication key the public client signs with when <c>ZENRATOR_QLM_ENCRYPTION_KEY</c> is unset.</summary>
    private const string DefaultEncryptionKey = "ZENRATOR-NLM";

    /// <summary>
    /// Registers the NLM core: the licence server client (address from the options, else as
    /// <c>AddZenratorQlmPublicClient</c> resolves it: <c>ZENRATOR_QLM_PUBLIC_BASE_URL</c>, then
    /// <c>ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL</c>, then its default; key from
    /// <c>ZENRATOR_QLM_ENCRYPTION_KEY</c>), the WMI computer id, the log transport (ingestion address
    /// from <c>ZENRATOR_INGEST_BASE_URL</c>), the QLM version client and the activation, seat-pool, registry, link and analytics services.
    /// </summary>
    public static IServiceCollection AddNetworkLicenseActivator(
        this IServiceCollection services,
        Action<NetworkLicenseManagerOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // The configure delegate runs once, right here, against a fresh instance.
        var options = new NetworkLicenseManagerOptions();
        configure(options);

        services.AddLogging();
        // The very instance built above is registered, so the address written into it further down
        // is what every consumer of the options sees.
        services.AddSingleton<IOptions<NetworkLicenseManagerOptions>>(Options.Create(options));

        services.TryAddSingleton<IAnalyticsEmitter, LogAnalyticsEmitter>();
        // Holds the client options object the public client's configure delegate receives, so its
        // address can be read back after registration.
        PublicClientOptions? client = null;
        services.AddZenratorQlmPublicClient(o =>
        {
            client = o;
            // An empty or whitespace address leaves BaseAddress for the client to resolve. A
            // non-empty but malformed one makes new Uri throw during registration.
            if (!string.IsNullOrWhiteSpace(options.QlmPublicBaseAddress))
            {
                o.BaseAddress = new Uri(options.QlmPublicBaseAddress);
            }

            // An unset or empty variable falls back to the built-in key.
            o.UseEncryptionKey(Setting("ZENRATOR_QLM_ENCRYPTION_KEY") ?? DefaultEncryptionKey);
        });

        // AddZenratorQlmPublicClient has resolved an unset address from its settings or its default.
        options.QlmPublicBaseAddress = client!.BaseAddress!.ToString();
        services.AddZenratorQlmPublicClientWmiComputerIdProvider();

        // The buffer folder sits under the machine-wide data root, beside the other activator
        // files.
        var transport = new LicensingTransportOptions { BufferDirectory = NwProgramDataPaths.LogBufferDirectory };
        // The ingestion address is the variable when it is set and non-empty; otherwise it keeps
        // whatever default the transport options already carry.
        transport.BaseAddress = Setting("ZENRATOR_INGEST_BASE_URL") ?? transport.BaseAddress;
        services.TryAddSingleton(transport);
        services.TryAddSingleton<SubmissionBuffer>();
        services.TryAddSingleton<LogsClient>();
        services.TryAddSingleton<IInstallSeedStore, FileInstallSeedStore>();
        services.TryAddSingleton<LogEventRecordBuilder>();
        services.TryAddSingleton<ILogSubmissionContext, DefaultLogSubmissionContext>();

        // The factory defers creating the licence library object until the version client is first
        // resolved.
        services.TryAddSingleton<IQlmVersionClient>(_ => new QlmVersionClient(new QlmLicense()));

        services.TryAddSingleton<NwSessionContext>();
        services.TryAddSingleton<IProductRegistry, DefaultProductRegistry>();
        services.TryAddSingleton<IActivationKeyValidator, ActivationKeyValidator>();
        services.TryAddSingleton<IActivationService, ActivationService>();
        services.TryAddSingleton<IOnPremiseDeactivator, OnPremiseDeactivator>();
        services.TryAddSingleton<ISeatPoolMutator, SeatPoolMutator>();
        // A factory is registered rather than a watcher, so each invocation yields a new watcher
        // instance.
        services.TryAddSingleton<Func<ISeatPoolFileWatcher>>(() => new SeatPoolFileWatcher());
        services.TryAddSingleton<IExternalLinkResolver, ExternalLinkResolver>();
        services.TryAddSingleton<IAnalyticsClient, AnalyticsClient>();
        services.TryAddSingleton<IHeadlessReactivateRunner, HeadlessReactivateRunner>();
        return services;
    }

    /// <summary>
    /// Returns null for both a missing and an empty variable, so callers can chain ?? defaults. A
    /// whitespace-only value is kept as is.
    /// </summary>
    private static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}

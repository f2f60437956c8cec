using System;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Qlm.PublicClient.Auth;
using ZENRATOR.Qlm.PublicClient.Providers;
using ZENRATOR.Qlm.PublicClient.Telemetry;
using ZENRATOR.Qlm.PublicClient.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ZENRATOR.Qlm.PublicClient.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the <see cref="IQlmPublicClient"/> (typed
    /// <see cref="QlmPublicClientHttp"/> via IHttpClientFactory).
    ///
    /// <para>Configure replaces the common
    /// <c>services.AddHttpClient(name, c => c.BaseAddress = uri)</c>
    /// boilerplate: the base address is set once here and consumers
    /// inject the raw <see cref="IQlmPublicClient"/> interface without
    /// knowing the underlying URL.</para>
    ///
    /// <para>When <paramref name="configure"/> has not set
    /// <see cref="PublicClientOptions.BaseAddress"/>, the value falls
    /// back to the <c>ZENRATOR_QLM_PUBLIC_BASE_URL</c> environment variable,
    /// then to the legacy <c>ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL</c> alias,
    /// and finally to <see cref="PublicClientOptions.Default"/>.</para>
    ///
    /// <para>Exactly one transport must be configured on the options:
    /// <c>opts.UseEncryptionKey(...)</c>, <c>opts.UseLicensingHmac(...)</c>,
    /// or the managed-identity transport from the
    /// ZENRATOR.Qlm.PublicClient.AzureIdentity companion package.</para>
    /// </summary>
    public static IServiceCollection AddZenratorQlmPublicClient(
        this IServiceCollection services,
        Action<PublicClientOptions> configure)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (configure is null) throw new ArgumentNullException(nameof(configure));

        // configure runs before the fallbacks, so values set there always win over the environment
        // and the default.
        var opts = new PublicClientOptions();
        configure(opts);
        // Environment variables are read once, at registration, not per request, so a change later
        // in the process is not picked up.
        if (opts.BaseAddress is null)
        {
            opts.BaseAddress =
                ResolveBaseAddressFromEnvironment("ZENRATOR_QLM_PUBLIC_BASE_URL")
             ?? ResolveBaseAddressFromEnvironment("ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL")
             ?? PublicClientOptions.Default;
        }
        // Checked after configure so that a missing transport fails at startup rather than on the
        // first request.
        if (opts.Authenticator is null)
        {
            throw new InvalidOperationException(
                "Exactly one transport must be configured. Call " +
                "opts.UseEncryptionKey(key) or opts.UseManagedIdentity(audience) " +
                "(the latter requires the ZENRATOR.Qlm.PublicClient.AzureIdentity " +
                "companion package).");
        }

        // TryAdd keeps an emitter the host registered earlier; otherwise analytics go to the no-op
        // emitter.
        services.TryAddSingleton<IAnalyticsEmitter>(NoOpAnalyticsEmitter.Instance);
        // Plain AddSingleton: calling this method twice adds a second options instance, and
        // resolution returns the last one.
        services.AddSingleton(opts);
        AddZenratorHeaderProviders(services);

        // Every request of the typed client passes through
        // ZenratorHeaderInjectingHandler.
        services.AddHttpClient<IQlmPublicClient, QlmPublicClientHttp>((sp, http) =>
        {
            // Options come from the container, so the last registered PublicClientOptions sets the
            // base address of every typed client.
            var o = sp.GetRequiredService<PublicClientOptions>();
            http.BaseAddress = o.BaseAddress;
        })
        .AddHttpMessageHandler<ZenratorHeaderInjectingHandler>();

        return services;
    }

    /// <summary>
    /// Registers the <see cref="IInstallEnrollmentClient"/> (typed
    /// <see cref="InstallEnrollmentClient"/>) with the same base-address
    /// fallback and header providers as the public client.
    /// </summary>
    public static IServiceCollection AddZenratorQlmInstallEnrollmentClient(
        this IServiceCollection services,
        Action<EnrollmentClientOptions>? configure = null)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));

        // configure is optional here and no authenticator is required, unlike the public client.
        var options = new EnrollmentClientOptions();
        configure?.Invoke(options);
        if (options.BaseAddress is null)
        {
            options.BaseAddress =
                ResolveBaseAddressFromEnvironment("ZENRATOR_QLM_PUBLIC_BASE_URL")
             ?? ResolveBaseAddressFromEnvironment("ZENRATOR_QLM_PUBLIC_LEGACY_BASE_URL")
             ?? PublicClientOptions.Default;
        }

        AddZenratorHeaderProviders(services);
        services.AddHttpClient<IInstallEnrollmentClient, InstallEnrollmentClient>((sp, http) =>
        {
            // Uses the captured options instance, because EnrollmentClientOptions is not
            // registered in the container.
            http.BaseAddress = options.BaseAddress;
        })
        .AddHttpMessageHandler<ZenratorHeaderInjectingHandler>();
        return services;
    }

    /// <summary>
    /// Shared by both registration methods. The TryAdd calls leave earlier registrations untouched
    /// when it runs a second time.
    /// </summary>
    private static void AddZenratorHeaderProviders(IServiceCollection services)
    {
        services.TryAddSingleton<IComputerIdProvider, DefaultEmptyComputerIdProvider>();
        services.TryAddSingleton<IComputerNameProvider, DefaultEnvironmentComputerNameProvider>();
        services.TryAddSingleton<IQlmVersionProvider, DefaultQlmVersionProvider>();
        services.TryAddSingleton<IPlatformInfoProvider, DefaultPlatformInfoProvider>();
        services.TryAddSingleton<ILicenseSessionProvider, DefaultLicenseSessionProvider>();
        // Default parent-process, CAD platform and build-provenance
        // providers. Hosts that register their own implementations ahead
        // of this call keep them (TryAdd respects the existing registration).
        services.TryAddSingleton<IParentProcessProvider, DefaultParentProcessProvider>();
        services.TryAddSingleton<ICadPlatformProvider, DefaultEmptyCadPlatformProvider>();
        services.TryAddSingleton<IBuildProvenanceProvider, DefaultEmptyBuildProvenanceProvider>();

        // Registered transient so that the
        // AddHttpMessageHandler<ZenratorHeaderInjectingHandler>() calls above
        // resolve it from the DI container per typed HttpClient.
        services.AddTransient<ZenratorHeaderInjectingHandler>();
    }

    private static Uri? ResolveBaseAddressFromEnvironment(string variableName)
    {
        var raw = Environment.GetEnvironmentVariable(variableName);
        // Unset or blank returns null so the caller's ?? chain moves on to the next source.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A malformed or relative value throws instead of falling through, so a typo never
        // silently selects the default address.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(
                $"Environment variable '{variableName}' is set to '{raw}' which is not a valid absolute URI.");
        }
        return uri;
    }

    /// <summary>
    /// Wires <see cref="EncryptionKeyAuthenticator"/> so the typed client
    /// authenticates outbound calls with the given encryption key.
    /// </summary>
    public static PublicClientOptions UseEncryptionKey(
        this PublicClientOptions options,
        string encryptionKey)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // Enforces the one-transport rule from this side. Registration only detects a missing
        // authenticator, and this check detects a second one.
        if (options.Authenticator is not null)
        {
            throw new InvalidOperationException(
                "A transport authenticator is already configured on this options instance. " +
                "UseEncryptionKey, UseLicensingHmac, and UseManagedIdentity are mutually exclusive.");
        }
        options.Authenticator = new EncryptionKeyAuthenticator(encryptionKey);
        return options;
    }

    /// <summary>
    /// Wires <see cref="LicensingHmacAuthenticator"/>, which authenticates
    /// outbound calls with an HMAC based on the seed supplied by the
    /// consumer's <see cref="IInstallSeedSource"/>.
    /// </summary>
    public static PublicClientOptions UseLicensingHmac(
        this PublicClientOptions options,
        IInstallSeedSource seedSource,
        LicensingHmacOptions? hmacOptions = null)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (seedSource is null) throw new ArgumentNullException(nameof(seedSource));
        // Same single-authenticator rule as UseEncryptionKey.
        if (options.Authenticator is not null)
        {
            throw new InvalidOperationException(
                "A transport authenticator is already configured on this options instance. " +
                "UseEncryptionKey, UseLicensingHmac, and UseManagedIdentity are mutually exclusive.");
        }
        options.Authenticator = new LicensingHmacAuthenticator(seedSource, hmacOptions);
        return options;
    }
}

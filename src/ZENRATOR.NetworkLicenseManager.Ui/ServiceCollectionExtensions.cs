/*
 * Registers the license manager UI in two layers. The outer method adds the two windows on top of
 * the view-model graph from the inner method, which first adds the activator services. Most
 * registrations use TryAdd, so a type already registered keeps its descriptor. Services are
 * per-provider singletons, while windows and view models are transient, giving a new instance per
 * resolve.
 */
using ZENRATOR.Licensing.Transport;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.NetworkLicenseManager.Ui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddZenratorNetworkLicenseManagerUi(
        this IServiceCollection services,
        Action<NetworkLicenseManagerOptions> configureOptions)
    {
        services.AddNetworkLicenseManagerViewModels(configureOptions);
        // The windows need factory lambdas because their constructors are internal, and the
        // container's own constructor selection uses only public constructors.
        services.TryAddTransient<ActivationWindow>(sp => new ActivationWindow(
            sp.GetRequiredService<ActivationTabViewModel>(),
            sp.GetRequiredService<ConsentRibbonViewModel>()));
        services.TryAddTransient<MainWindow>(sp => new MainWindow(
            sp.GetRequiredService<MainViewModel>(),
            sp.GetRequiredService<ConsentRibbonViewModel>()));

        return services;
    }

    /// <summary>
    /// Everything <see cref="AddZenratorNetworkLicenseManagerUi"/> registers but the two windows: the
    /// graph the view models run on. Split out so it can be built where the WPF assemblies cannot be
    /// loaded (the tests on Linux).
    /// </summary>
    internal static IServiceCollection AddNetworkLicenseManagerViewModels(
        this IServiceCollection services,
        Action<NetworkLicenseManagerOptions> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureOptions);

        // Runs before the TryAdd lines below, so any of those service types it already registers
        // keeps its registration.
        services.AddNetworkLicenseActivator(configureOptions);

        services.TryAddSingleton<IFilePickerService, FilePickerService>();
        services.TryAddSingleton<ISeatPoolReader, SeatPoolReader>();
        services.TryAddSingleton<IComputerIdHasher, ComputerIdHasher>();
        services.TryAddSingleton<IActivationHistoryStore, ActivationHistoryStore>();
        services.TryAddSingleton<ILegacyProductsMigration, LegacyNetworkSettingsMigration>();
        services.TryAddSingleton<IConsentRibbonStateStore, ConsentRibbonStateStore>();
        services.TryAddSingleton<NwSessionContext>();
        services.TryAddSingleton<SessionHeaderWriter>();
        services.TryAddSingleton<IInstallationGuideLauncher, InstallationGuideLauncher>();

        // Replace is used instead of TryAdd so this context overrides any earlier
        // ILogSubmissionContext registration.
        services.Replace(ServiceDescriptor.Singleton<ILogSubmissionContext, NwLogSubmissionContext>());

        // TryAddEnumerable adds this provider alongside other logger providers but skips it if the
        // same implementation is already present, so a second call does not duplicate log output.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, SubmissionLogProvider>());
        services.TryAddSingleton<LogSubmissionLifecycleService>();

        services.TryAddTransient<ActivationTabViewModel>();
        services.TryAddTransient<ProductsTabViewModel>();
        services.TryAddTransient<SettingsViewModel>();
        services.TryAddTransient<MainViewModel>();
        services.TryAddTransient<ConsentRibbonViewModel>();

        return services;
    }
}

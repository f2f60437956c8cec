using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.NetworkLicenseManager.Ui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZENRATOR.NetworkLicenseManager.Ui;

/// <summary>
/// Public seam the hosting repository (acad-zenrator-ribbon) calls to launch the embedded NLM
/// activation window. Resolves the same DI graph as <see cref="System.Windows.Application.OnStartup"/>
/// — wires the embedded file logger, instantiates the activation viewmodel, presents the
/// modal. The config-push hook is owned by acad-zenrator-ribbon and is NOT invoked here —
/// the caller owns when config emission fires.
/// </summary>
public static class NetworkLicenseActivator
{
    public static async Task<bool> ShowActivationDialogAsync(ActivationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Declared outside the try so the catch can use it. It stays null if setup fails before
        // the logger exists.
        ILogger? ribbonLogger = null;
        try
        {
            var services = new ServiceCollection();
            var fileLogProvider = new FileLogProvider();
            services.AddSingleton(fileLogProvider);

            var minimumLogLevel = LogLevelResolver.Resolve(null);
            // These category filters apply to every provider, the submission provider included.
            // Those prefixes only pass Warning and above.
            services.AddLogging(builder => builder
                .SetMinimumLevel(minimumLogLevel)
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddFilter("ZENRATOR.Analytics", LogLevel.Warning)
                .AddFilter("ZENRATOR.Qlm", LogLevel.Warning)
                .AddProvider(fileLogProvider));

            services.AddZenratorNetworkLicenseManagerUi(opts =>
            {
                opts.IsEmbedded = true;
                opts.LogDirectory = fileLogProvider.LogDirectory;
            });

            // Disposing the container at return ends its singletons, so the drain below has to run
            // first.
            using var provider = services.BuildServiceProvider();

            ribbonLogger = provider
                .GetService<ILoggerFactory>()?
                .CreateLogger(typeof(NetworkLicenseActivator).FullName!);

            var viewModel = provider.GetRequiredService<ActivationTabViewModel>();
            viewModel.Configure(context);

            var window = new ActivationWindow(
                viewModel,
                provider.GetRequiredService<ConsentRibbonViewModel>());

            // Stamp the embedded-launch posture into the per-run session context BEFORE the
            // session-start record is emitted.
            provider.GetRequiredService<Core.NwSessionContext>().LaunchMode = "lm-launched";

            // Write the session-start header once.
            provider.GetRequiredService<SessionHeaderWriter>().WriteSessionStart(full: false, initDurationMs: 0);

            var lifecycle = provider.GetRequiredService<LogSubmissionLifecycleService>();

            // Fire first-contact on a background task; the modal opens immediately. The probe
            // is independent of activation outcome.
            _ = Task.Run(() => lifecycle.TryEnsureFirstContactAsync(context.SuggestedKey, CancellationToken.None));

            window.ShowDialog();

            // Bounded drain before control returns to the host so in-flight submissions can finish.
            lifecycle.DrainOnClose(TimeSpan.FromSeconds(5));

            return window.ActivationSucceeded;
        }
        catch (Exception ex)
        {
            // Any failure in the embedded path is reported to the host as not activated.
            ribbonLogger?.LogError(ex, "Embedded NLM activation path threw; no fallback available.");
            return false;
        }
    }
}

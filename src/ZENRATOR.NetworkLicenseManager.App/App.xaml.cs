/*
 * Builds a DI container with a file logger and reads command-line switches to pick one of three
 * paths: a headless pool reactivation, a test-startup smoke check, or the interactive main window.
 * In interactive mode, activation completion feeds both an exit-code tracker and an auto-close
 * timer, the activation view model is pre-seeded from the arguments, and first-contact submission
 * starts in the background. OnExit unhooks those handlers and sets the process exit code from the
 * tracker, or 0 in manage-seats mode. It then writes the session stop, drains pending submissions
 * for up to five seconds and disposes the container. Startup faults are logged through a separate
 * file logger with dependency-load classification, and the process ends with code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENRATOR.NetworkLicenseManager.Ui;
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Core.Activation;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.NetworkLicenseManager.Ui.Views;
using ZENRATOR.NetworkLicenseManager;

namespace ZENRATOR.NetworkLicenseManager.App;

public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup and disposed in OnExit; it stays null if startup throws before the
    /// container is built, hence the null-conditional lookups elsewhere.
    /// </summary>
    private ServiceProvider? _provider;
    /// <summary>
    /// Subscribed to activation completion in interactive mode; its resolved code becomes the
    /// process exit code unless manage-seats mode is active.
    /// </summary>
    private readonly ActivationExitCodeTracker _exitCodeTracker = new();
    /// <summary>
    /// Set only after the interactive handlers are attached, so OnExit and the auto-close handler
    /// skip their work for test-startup, reactivate-pool and failed startups.
    /// </summary>
    private bool _trackInteractiveExitCode;
    private bool _manageSeatsMode;
    /// <summary>
    /// Created at most once per run; the null check in the handler stops later successful
    /// completions from starting a second timer.
    /// </summary>
    private DispatcherTimer? _autoCloseTimer;
    private MainWindow? _autoCloseWindow;
    /// <summary>
    /// Kept so that OnExit unsubscribes from the same instance the handler was attached to.
    /// </summary>
    private ActivationTabViewModel? _autoCloseSource;
    private NwSessionContext? _session;
    private static readonly TimeSpan AutoCloseDelay = TimeSpan.FromSeconds(1.5);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Measures startup up to just before the window is shown; the elapsed milliseconds go into
        // the session-start header.
        var stopwatch = Stopwatch.StartNew();
        // Leading dashes and slashes are trimmed and the match ignores case, so "--Test-Startup",
        // "-test-startup" and "/test-startup" all match.
        var testStartup = e.Args.Any(a => string.Equals(
            a.TrimStart('-', '/'),
            "test-startup",
            StringComparison.OrdinalIgnoreCase));
        try
        {
            var appServices = new ServiceCollection();
            var fileLogProvider = new ZENRATOR.NetworkLicenseManager.Ui.Logging.FileLogProvider();
            // Registered as a singleton so the unhandled-exception handler can read this same
            // instance's log directory.
            appServices.AddSingleton(fileLogProvider);
            // File-logger threshold as the resolver's default.
            var minimumLogLevel = ZENRATOR.NetworkLicenseManager.Ui.Logging.LogLevelResolver.Resolve(null);
            appServices.AddLogging(builder =>
            {
                builder.SetMinimumLevel(minimumLogLevel)
                // Keep library and HTTP plumbing noise below Warning out of the log file.
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddFilter("ZENRATOR.Analytics", LogLevel.Warning)
                .AddFilter("ZENRATOR.Qlm", LogLevel.Warning)
                .AddProvider(fileLogProvider);
            });
            appServices.AddZenratorNetworkLicenseManagerUi(opts =>
            {
                // Route the manager's own logs into the same directory the file logger writes to.
                opts.LogDirectory = fileLogProvider.LogDirectory;
            });
            _provider = appServices.BuildServiceProvider();
            // Launch mode: present --session-id ⇒ lm-launched, otherwise "standalone".
            var session = _provider.GetRequiredService<NwSessionContext>();
            // Only a non-blank value after --session-id counts; if "--session-id" is the last
            // argument, ReadArg returns null and the mode is "standalone".
            session.LaunchMode = string.IsNullOrWhiteSpace(ReadArg(e.Args, "--session-id"))
                ? "standalone" : "lm-launched";
            _session = session;
            // Reactivate-pool runs before the legacy migration and before any window is resolved,
            // and the runner's code is passed to Shutdown; OnExit leaves that code alone because
            // interactive tracking was never enabled.
            if (IsReactivatePoolMode(e.Args))
            {
                Application.Current!.Shutdown(RunReactivatePool(e.Args));
                return;
            }
            try
            {
                // GetService returns null when no migration is registered, so the call is skipped
                // instead of failing.
                _provider.GetService<ILegacyProductsMigration>()?.Run();
            }
            catch
            {
                // Never block activation over a best-effort restore; it retries next launch.
            }

            var window = _provider.GetRequiredService<MainWindow>();
            var vm = window.ViewModel;
            // Runs before the mode-specific commands below so the activation tab already holds the
            // product, key and path from the arguments.
            PreSeedActivationContext(vm, e.Args);
            if (testStartup)
            {
                // Startup smoke: resolve key services and shut down without showing UI.
                _provider.GetRequiredService<SessionHeaderWriter>();
                _provider.GetRequiredService<LogSubmissionLifecycleService>();
                _provider.GetRequiredService<IHeadlessReactivateRunner>();
                Application.Current!.Shutdown(0);
                return;
            }
            // Hooked only after the smoke-test branch, so in that mode a failure reaches the outer
            // catch and exits with 1.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            vm.Activation.Completed += _exitCodeTracker.OnActivationCompleted;
            _trackInteractiveExitCode = true;

            _autoCloseWindow = window;
            _autoCloseSource = vm.Activation;
            _autoCloseSource.Completed += OnActivationCompletedAutoClose;

            // Manage-seats wins over --key: with both present, the products view opens and the
            // seat pool for the given path and key is focused.
            _manageSeatsMode = IsManageSeatsMode(e.Args);
            if (_manageSeatsMode)
            {
                vm.ShowProductsCommand.Execute(null);
                vm.Products.TryFocusSeatPool(ReadArg(e.Args, "--path"), ReadArg(e.Args, "--key"));
            }
            else if (!string.IsNullOrWhiteSpace(ReadArg(e.Args, "--key")))
            {
                vm.ShowActivationCommand.Execute(null);
            }
            stopwatch.Stop();
            var sessionHeaderWriter = _provider.GetRequiredService<SessionHeaderWriter>();
            sessionHeaderWriter.WriteSessionStart(true, stopwatch.ElapsedMilliseconds);

            // First-contact submission runs in the background and never blocks the window.
            var lifecycle = _provider.GetRequiredService<LogSubmissionLifecycleService>();
            var preSeededKey = ReadArg(e.Args, "--key");
            // Fire-and-forget on the thread pool; this method does not observe the task's result
            // or any exception from it, and the key may be null.
            _ = Task.Run(() => lifecycle.TryEnsureFirstContactAsync(preSeededKey, CancellationToken.None));

            window.Show();
        }
        catch (Exception ex)
        {
            // In test-startup mode the fault is not logged and shows only as exit code 1.
            if (!testStartup)
            {
                TryLogFatalInit(ex, e.Args);
            }
            Application.Current!.Shutdown(1);
        }
    }

    private void OnActivationCompletedAutoClose(object? sender, ActivationCompletedEventArgs e)
    {
        if (!_trackInteractiveExitCode)
        {
            return;
        }

        // An absent session falls back to an empty launch mode for the policy check.
        if (!ActivationAutoClosePolicy.ShouldAutoCloseOnSuccess(e.Success, _session?.LaunchMode ?? string.Empty))
        {
            return;
        }

        if (_autoCloseTimer is not null)
        {
            return;
        }

        // The close waits AutoCloseDelay (1.5 s) on the dispatcher; the tick stops the timer
        // before closing, so the window is closed once.
        _autoCloseTimer = new DispatcherTimer { Interval = AutoCloseDelay };
        _autoCloseTimer.Tick += (_, _) =>
        {
            _autoCloseTimer?.Stop();
            _autoCloseWindow?.Close();
        };
        _autoCloseTimer.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unhooked first so that a completion raised during shutdown cannot start a new timer.
        if (_autoCloseSource is not null)
        {
            _autoCloseSource.Completed -= OnActivationCompletedAutoClose;
            _autoCloseSource = null;
        }
        _autoCloseTimer?.Stop();
        _autoCloseTimer = null;

        if (_trackInteractiveExitCode)
        {
            // Manage-seats always exits 0, whatever any activation reported.
            e.ApplicationExitCode = _manageSeatsMode
                ? 0
                : _exitCodeTracker.ResolveExitCode();
            _provider?.GetService<SessionHeaderWriter>()?.WriteSessionStop();
            // The drain waits up to five seconds and runs before the provider is disposed below,
            // so the services it uses are still alive.
            _provider?.GetService<LogSubmissionLifecycleService>()
                ?.DrainOnClose(TimeSpan.FromSeconds(5));
        }
        // Reached in every mode, including after reactivate-pool and the smoke test.
        _provider?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object? sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Cancellations are swallowed silently, with no log entry and no dialog.
        if (e.Exception is OperationCanceledException)
        {
            e.Handled = true;
            return;
        }

        string? logPath = null;
        // A failure while logging is swallowed so the warning dialog below still appears, without
        // a path.
        try
        {
            _provider?.GetService<ILogger<App>>()?.LogError(e.Exception,
                "Unhandled exception on the WPF dispatcher; user session continued.");
            logPath = _provider?.GetService<ZENRATOR.NetworkLicenseManager.Ui.Logging.FileLogProvider>()?.LogDirectory;
        }
        catch
        {
        }

        MessageBox.Show(
            string.IsNullOrEmpty(logPath)
                ? "An unexpected error occurred. The application will continue, but the operation was not completed."
                : "An unexpected error occurred. The application will continue, but the operation was not completed.\n\nDetails have been written to:\n" + logPath,
            "ZENRATOR Network License Manager",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking the exception handled keeps the dispatcher running rather than ending the
        // process.
        e.Handled = true;
    }

    private static void PreSeedActivationContext(MainViewModel main, string[] args)
    {
        var product = ReadArg(args, "--product");
        // A missing or non-numeric --major becomes 0.
        var major = int.TryParse(ReadArg(args, "--major"), out var m) ? m : 0;
        var key = ReadArg(args, "--key");
        var path = ReadArg(args, "--path");
        var sessionId = ReadArg(args, "--session-id");
        // Without --product, any key, path and session id from the arguments are dropped and an
        // empty context is configured.
        if (!string.IsNullOrWhiteSpace(product))
        {
            main.Activation.Configure(new ActivationContext(product, major, key, path, sessionId));
        }
        else
        {
            main.Activation.Configure(new ActivationContext(string.Empty, 0, null, null, null));
        }
    }

    private static bool IsManageSeatsMode(string[] args)
    {
        return string.Equals(ReadArg(args, "--mode"), "manage-seats", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReactivatePoolMode(string[] args)
    {
        return string.Equals(ReadArg(args, "--mode"), "reactivate-pool", StringComparison.OrdinalIgnoreCase);
    }

    private int RunReactivatePool(string[] args)
    {
        try
        {
            // _provider is set here because this runs only after BuildServiceProvider in
            // OnStartup.
            var runner = _provider!.GetRequiredService<IHeadlessReactivateRunner>();
            var product = ReadArg(args, "--product") ?? string.Empty;
            var major = int.TryParse(ReadArg(args, "--major"), out var m) ? m : 0;
            var key = ReadArg(args, "--key") ?? string.Empty;
            var path = ReadArg(args, "--path") ?? string.Empty;
            // Blocks the startup thread until the runner finishes; its integer becomes the process
            // exit code, and any exception goes to the catch below, which returns 1.
            var exitCode = runner
                .RunAsync(product, major, key, path, CancellationToken.None)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            // After a successful reactivation, re-register the key (bounded wait).
            if (exitCode == 0 && !string.IsNullOrWhiteSpace(key))
            {
                try
                {
                    var lifecycle = _provider.GetRequiredService<LogSubmissionLifecycleService>();
                    // Wait with a timeout returns after five seconds without cancelling the task;
                    // an exception surfacing through Wait is swallowed so the exit code stays 0.
                    Task.Run(() => lifecycle.ForceReRegisterAsync(key, CancellationToken.None))
                        .Wait(TimeSpan.FromSeconds(5));
                }
                catch
                {
                    // Never let a best-effort re-register change the reactivation exit code.
                }
            }
            return exitCode;
        }
        catch (Exception ex)
        {
            TryLogFatalInit(ex, args);
            return 1;
        }
    }

    /// <summary>
    /// Match is case-insensitive and returns the next argument; the loop stops before the last
    /// element, so a trailing switch yields null. The first match wins, so
    /// ["--key","A","--key","B"] gives "A", and ["--key","--path"] gives "--path".
    /// </summary>
    private static string? ReadArg(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>Best-effort log of a fatal init exception through a fresh file log provider so
    /// support can diagnose startup/dependency-load failures. Never throws.</summary>
    private void TryLogFatalInit(Exception ex, string[] args)
    {
        try
        {
            // A fresh provider is used because the container may not exist when startup fails;
            // disposing it flushes nothing outside this method's scope.
            using var provider = new FileLogProvider();
            var log = provider.CreateLogger("ZENRATOR.NetworkLicenseManager.App.Startup");
            // Launch mode is recomputed from the arguments because the session object may never
            // have been resolved.
            var context = new Dictionary<string, object?>
            {
                ["nlm_version"] = ResolveNlmVersion(),
                ["os"] = Environment.OSVersion.ToString(),
                ["dotnet"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                ["launch_mode"] = string.IsNullOrWhiteSpace(ReadArg(args, "--session-id")) ? "standalone" : "lm-launched",
                ["computer_id"] = TryResolveComputerId(),
                ["exception_type"] = ex.GetType().FullName,
                ["exception_message"] = ex.Message,
                ["throwing_method"] = ex.TargetSite?.Name ?? string.Empty,
            };
            if (ex.InnerException is { } inner)
            {
                context["inner_exception_type"] = inner.GetType().FullName;
                context["inner_exception_message"] = inner.Message;
            }
            // Dependency details are added before the scope opens so they are written with the
            // error entry.
            var eventName = AppendDependencyLoadDetail(ex, context);
            using (log.BeginScope(context))
            {
                log.LogError(new EventId(0, eventName), ex, "NLM startup failed");
            }
        }
        catch
        {
        }
    }

    private string TryResolveComputerId()
    {
        try
        {
            // Returns an empty string when the container or provider is absent or the lookup
            // throws, so the computer-ID lookup cannot stop the fatal log.
            return _provider?.GetService<ZENRATOR.Qlm.Contracts.Providers.IComputerIdProvider>()?.GetComputerId()
                ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ResolveNlmVersion()
    {
        // Falls back to "unknown" when the assembly carries no informational version attribute.
        return System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "unknown";
    }

    /// <summary>Classifies a type-load fault from the exception and, when known, attaches the
    /// missing file name. Returns the FATAL_INIT (no dep detail) / DEP_LOADFAIL event name.</summary>
    private static string AppendDependencyLoadDetail(Exception ex, Dictionary<string, object?> context)
    {
        // Only the top-level exception is examined, not inner ones; TypeLoadException yields a
        // fault but no file name, so it gets dep_fault "notfound" without missing_dll.
        var missing = ex switch
        {
            FileNotFoundException fnf => fnf.FileName,
            FileLoadException fl => fl.FileName,
            BadImageFormatException bi => bi.FileName,
            _ => null
        };
        string? fault = ex switch
        {
            FileNotFoundException => "notfound",
            FileLoadException => "versionconflict",
            BadImageFormatException => "badimage",
            TypeLoadException => "notfound",
            _ => null
        };
        // Example: an InvalidOperationException matches neither switch, so it returns "FATAL_INIT"
        // and adds no keys; a FileLoadException naming a dll adds missing_dll and dep_fault
        // "versionconflict" and returns "DEP_LOADFAIL".
        if (fault is null && string.IsNullOrEmpty(missing))
        {
            return "FATAL_INIT";
        }
        if (!string.IsNullOrEmpty(missing))
        {
            context["missing_dll"] = missing;
        }
        if (fault is not null)
        {
            context["dep_fault"] = fault;
        }
        return "DEP_LOADFAIL";
    }
}

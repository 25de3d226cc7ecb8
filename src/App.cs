/*
 * Starts the desktop client. First it opens a file log under local app data and hooks process-wide
 * exception handlers. It then builds the settings, device identity, API client, notification
 * service and VPN engine, and hands them to the main view model that becomes the window's data
 * context. A quick action from the command line is passed to the view model before the window is
 * shown. On exit the engine is disconnected and its kill switch disabled before the API client and
 * notification service are disposed. Any startup exception is logged, shown in a message box and
 * ends the app with exit code -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using GalteTia.Desktop.App.Infrastructure;
using GalteTia.Desktop.App.Services;
using GalteTia.Desktop.App.ViewModels;

namespace GalteTia.Desktop.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only in OnStartup; the null! initializers leave these null if startup throws before
        /// assignment, which is why OnExit and StopTunnel check for null.
        /// </summary>
        private ApiClient _apiClient = null!;
        private DesktopNotificationService _notificationService = null!;
        private VpnEngineService _engine = null!;
        /// <summary>
        /// Null when the log folder could not be created; LogLine then writes nothing and
        /// ShowFatalError falls back to the generic message.
        /// </summary>
        private string? _startupLogPath;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Logging is set up first so that the handlers hooked next, and any failure in the try
            // block, can write to the file.
            InitializeStartupLogging();
            HookGlobalExceptionHandlers();

            try
            {
                // Anything thrown from here on, including in the view model or window
                // constructors, lands in the catch below.
                var settings = SettingsLoader.Load();
                var identity = new DeviceIdentityService().Load();

                _apiClient = new ApiClient(settings, identity);
                _notificationService = new DesktopNotificationService();

                _engine = new VpnEngineService(settings);
                var vm = new MainViewModel(_apiClient, _engine, _notificationService);

                ConfigureJumpList(settings.AppName);

                // Example: args ["--action=Connect"] yields "connect", which is handed to the view
                // model before the window exists.
                var quickAction = ParseQuickAction(e.Args);
                if (!string.IsNullOrWhiteSpace(quickAction))
                {
                    vm.QueueQuickAction(quickAction);
                }

                var window = new MainWindow
                {
                    Title = settings.AppName,
                    DataContext = vm
                };

                window.Show();
                LogLine("Main window shown.");
            }
            catch (Exception ex)
            {
                LogException("Startup failed.", ex);
                ShowFatalError(ex);
                // Shutdown(-1) sets the process exit code; OnExit still runs, and the null checks
                // there skip fields the failure left unset.
                Shutdown(-1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs before the services are disposed; the null-conditional calls cover a startup
            // that failed before those fields were assigned.
            StopTunnel();
            _apiClient?.Dispose();
            _notificationService?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// The same engine cleanup as a disconnect, waited for on a pool thread (the dispatcher is
        /// shutting down), so no core, system proxy or kill-switch block outlives the app.
        /// </summary>
        private void StopTunnel()
        {
            if (_engine is null)
            {
                return;
            }

            try
            {
                // Task.Run runs the awaits without the dispatcher's synchronization context, so
                // blocking this thread on GetResult cannot deadlock on continuations waiting for
                // the UI thread.
                Task.Run(async () =>
                {
                    // One 10-second budget covers both calls; if disconnecting uses all of it, the
                    // kill-switch call receives an already-cancelled token.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await _engine.DisconnectAsync(cts.Token);
                    await _engine.DisableKillSwitchAsync(cts.Token);
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Failures, including cancellation from the timeout, are only logged so that exit
                // carries on.
                LogException("Tunnel cleanup on exit failed.", ex);
            }
        }

        private void InitializeStartupLogging()
        {
            try
            {
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalteTiaDesktop");
                // CreateDirectory does nothing if the folder already exists; if it or the path
                // lookup throws, logging is switched off instead of failing startup.
                Directory.CreateDirectory(root);
                _startupLogPath = Path.Combine(root, "app_startup.log");
                // The file is appended to, so earlier runs' entries stay, separated by this
                // marker.
                LogLine("=== App startup ===");
            }
            catch
            {
                _startupLogPath = null;
            }
        }

        private void HookGlobalExceptionHandlers()
        {
            // The three handlers cover exceptions on the UI dispatcher, on any other thread, and
            // in faulted tasks that were never awaited.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException("DispatcherUnhandledException", e.Exception);
            // Marking it handled keeps the process running after the error dialog instead of
            // letting WPF terminate it.
            e.Handled = true;
            ShowFatalError(e.Exception);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so it is pattern-checked; this handler only logs
            // and cannot stop a terminating exception from ending the process.
            if (e.ExceptionObject is Exception ex)
            {
                LogException("UnhandledException", ex);
            }
            else
            {
                LogLine("UnhandledException: non-exception object.");
            }
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException("UnobservedTaskException", e.Exception);
            // SetObserved stops the runtime from escalating the unobserved fault.
            e.SetObserved();
        }

        private void LogException(string message, Exception ex)
        {
            LogLine(message);
            LogLine(ex.ToString());
        }

        private void LogLine(string message)
        {
            if (string.IsNullOrWhiteSpace(_startupLogPath))
            {
                return;
            }

            try
            {
                // Each entry is the local time to the second, a space, then the message.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
                // Opens, appends and closes the file on every call; any I/O error is swallowed so
                // logging can never throw inside an exception handler.
                File.AppendAllText(_startupLogPath, line);
            }
            catch
            {
                // Ignore logging failures.
            }
        }

        /// <summary>
        /// The dialog points to the log file when one exists; the exception details are written
        /// only to the log.
        /// </summary>
        private void ShowFatalError(Exception ex)
        {
            try
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(_startupLogPath)
                        ? "Startup failed. Please check logs."
                        : $"Startup failed. Log file: {_startupLogPath}",
                    "GalteTia Desktop",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Ignore popup failures.
            }
        }

        private static void ConfigureJumpList(string appName)
        {
            try
            {
                // MainModule can be null, so the entry assembly's location is the fallback; with
                // neither, the jump list is skipped.
                var executablePath = Process.GetCurrentProcess().MainModule?.FileName
                                     ?? Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return;
                }

                var jumpList = new System.Windows.Shell.JumpList
                {
                    ShowRecentCategory = false,
                    ShowFrequentCategory = false
                };

                // These two tasks relaunch the executable with --action=connect or
                // --action=disconnect, which ParseQuickAction reads back on that start.
                jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
                {
                    Title = "Connect",
                    Description = "Connect GalteTia",
                    Arguments = "--action=connect",
                    ApplicationPath = executablePath,
                    IconResourcePath = executablePath,
                    CustomCategory = "Quick Actions"
                });

                jumpList.JumpItems.Add(new System.Windows.Shell.JumpTask
                {
                    Title = "Disconnect",
                    Description = "Disconnect GalteTia",
                    Arguments = "--action=disconnect",
                    ApplicationPath = executablePath,
                    IconResourcePath = executablePath,
                    CustomCategory = "Quick Actions"
                });

                // Any failure here is swallowed by the catch below.
                System.Windows.Shell.JumpList.SetJumpList(Application.Current, jumpList);
            }
            catch
            {
                // Jump list is optional and should never block startup.
            }
        }

        /// <summary>
        /// Scans the arguments in order and returns the first match, trimmed and lower-cased, or
        /// null if none matches.
        /// </summary>
        private static string? ParseQuickAction(string[] args)
        {
            foreach (var raw in args)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Example: " --ACTION=Toggle " becomes "--action=toggle" and returns "toggle";
                // "--action=" alone returns an empty string, which OnStartup treats as no action.
                var arg = raw.Trim().ToLowerInvariant();
                if (arg.StartsWith("--action="))
                {
                    return arg.Replace("--action=", string.Empty);
                }

                // Bare words are accepted only for these three; other unprefixed arguments are
                // skipped, while any value after the prefix is returned unchecked.
                if (arg is "connect" or "disconnect" or "toggle")
                {
                    return arg;
                }
            }

            return null;
        }
    }
}

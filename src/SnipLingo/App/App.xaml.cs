/*
 * Starts the WPF application: it zeroes motion durations when client-area animations are off,
 * compares the running executable with a stored SHA-256 baseline, and then either renders a
 * preview image and exits or goes through single-instance coordination. A secondary instance exits
 * at once when started with --background; otherwise it asks the primary to show settings and then
 * shuts down. The primary listens for such commands and handles them on the dispatcher. There it
 * brings an existing main or onboarding window forward, or passes the request to
 * ShowSettingsFromExternalLaunchRequested subscribers, or holds it until one subscribes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using SnipLingo.Services;
using SnipLingo.Windows;

namespace SnipLingo.App;

/// <summary>
/// SnipLingo application bootstrapper.
/// </summary>
public partial class App
{
    private const string SingleInstanceId = "SnipLingo.Beta.0.1";
    /// <summary>
    /// Bounds how long a secondary instance waits while sending its command before shutting down
    /// anyway.
    /// </summary>
    private static readonly TimeSpan SecondaryInstanceTimeout = TimeSpan.FromMilliseconds(750);
    private AppRuntime? _runtime;
    private SingleInstanceCoordinator? _singleInstanceCoordinator;
    private EventHandler? _showSettingsFromExternalLaunchRequested;
    /// <summary>
    /// Set when a show-settings request finds no window and no subscriber; the next subscriber to
    /// attach clears it and receives the request.
    /// </summary>
    private bool _hasPendingExternalShowSettingsRequest;

    /// <summary>
    /// While the list is closed, the wheel event is marked handled so it does not step through
    /// items; with the drop-down open, scrolling works normally.
    /// </summary>
    private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ComboBox comboBox && !comboBox.IsDropDownOpen)
            e.Handled = true;
    }

    internal bool SuppressRuntimeStartupForTests { get; set; }

    internal event EventHandler? ShowSettingsFromExternalLaunchRequested
    {
        add
        {
            // A null handler is ignored, so it neither subscribes nor consumes a pending request.
            if (value is null)
                return;

            _showSettingsFromExternalLaunchRequested += value;
            // A held request is replayed once, only to this new subscriber, and is queued on the
            // dispatcher so it runs after the add accessor returns.
            if (_hasPendingExternalShowSettingsRequest)
            {
                _hasPendingExternalShowSettingsRequest = false;
                Dispatcher.BeginInvoke(new Action(() => value(this, EventArgs.Empty)));
            }
        }
        remove => _showSettingsFromExternalLaunchRequested -= value;
    }

    protected override async void OnStartup(StartupEventArgs eventArgs)
    {
        base.OnStartup(eventArgs);
        // Closing windows does not end the process, so every exit path below calls Shutdown
        // itself.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Disable motion when client area animations are turned off
        if (!SystemParameters.ClientAreaAnimation)
        {
            var durationKeys = new[] { "MotionDurationPress", "MotionDurationMicro", "MotionDurationFeedback", "MotionDurationShort" };
            foreach (var key in durationKeys)
                Resources[key] = new Duration(TimeSpan.Zero);
        }

        // Tests stop after resource setup, with no integrity check, instance coordination or
        // runtime.
        if (SuppressRuntimeStartupForTests)
            return;

        if (!VerifySelfIntegrity())
        {
            MessageBox.Show("应用文件完整性校验失败，可能被修改。\n请重新安装 SnipLingo。",
                "SnipLingo", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Because this is a using declaration, the boost is disposed only when OnStartup finishes,
        // after the awaits below.
        using var startupBoost = StartupPerformanceBoost.Apply();

        var renderPreviewArgument = eventArgs.Args.FirstOrDefault(argument =>
            argument.StartsWith("--render-preview=", StringComparison.OrdinalIgnoreCase));
        if (renderPreviewArgument is not null)
        {
            // Takes everything after the first '=': "--render-preview=settings" gives "settings",
            // and with no output argument the image goes to artifacts/ui/settings.png under the
            // current directory.
            var identifier = renderPreviewArgument[(renderPreviewArgument.IndexOf('=') + 1)..];
            var outputArgument = eventArgs.Args.FirstOrDefault(argument =>
                argument.StartsWith("--render-output=", StringComparison.OrdinalIgnoreCase));
            var outputPath = outputArgument is null
                ? Path.Combine(Environment.CurrentDirectory, "artifacts", "ui", identifier + ".png")
                : outputArgument[(outputArgument.IndexOf('=') + 1)..];
            try
            {
                PreviewRenderer.Render(identifier, outputPath);
                // The exit code reports the render result: 0 on success, or 1 after the exception
                // is written to standard error.
                Shutdown(0);
                return;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                Shutdown(1);
                return;
            }
        }

        try
        {
            // Matches the whole argument, ignoring case.
            var startedInBackground = eventArgs.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);
            _singleInstanceCoordinator = new SingleInstanceCoordinator(SingleInstanceId);
            if (!_singleInstanceCoordinator.IsPrimaryInstance)
            {
                if (startedInBackground)
                {
                    Shutdown();
                    return;
                }
                // The send result is not checked; this instance shuts down whether or not the
                // primary received the command.
                await _singleInstanceCoordinator.TrySendCommandAsync(
                    SingleInstanceCommand.ShowSettings,
                    SecondaryInstanceTimeout);
                Shutdown();
                return;
            }

            // The handler is attached before listening starts, so a command that arrives
            // immediately is not lost.
            _singleInstanceCoordinator.CommandReceived += OnSingleInstanceCommandReceived;
            _singleInstanceCoordinator.StartListening();
            _runtime = new AppRuntime();
            await _runtime.InitializeAsync(eventArgs.Args);
        }
        catch (Exception exception)
        {
            MessageBox.Show("SnipLingo 无法启动：" + exception.Message, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs eventArgs)
    {
        _runtime?.Dispose();
        _singleInstanceCoordinator?.Dispose();
        base.OnExit(eventArgs);
    }

    private void OnSingleInstanceCommandReceived(
        object? sender,
        SingleInstanceCommandEventArgs eventArgs)
    {
        // Only ShowSettings is acted on, and nothing is queued once the dispatcher is shutting
        // down.
        if (eventArgs.Command != SingleInstanceCommand.ShowSettings ||
            Dispatcher.HasShutdownStarted)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(ShowSettingsFromExternalLaunch);
    }

    private void ShowSettingsFromExternalLaunch()
    {
        // A MainWindow is preferred; an OnboardingWindow is used only when no MainWindow exists.
        var activeSurface = Windows.OfType<MainWindow>()
            .Cast<Window>()
            .Concat(Windows.OfType<OnboardingWindow>())
            .FirstOrDefault();
        if (activeSurface is not null)
        {
            if (!activeSurface.IsVisible)
                activeSurface.Show();
            if (activeSurface.WindowState == WindowState.Minimized)
                activeSurface.WindowState = WindowState.Normal;

            // Setting Topmost briefly around Activate brings the window in front of other
            // applications, then restores normal stacking.
            activeSurface.Topmost = true;
            activeSurface.Activate();
            activeSurface.Topmost = false;
            activeSurface.Focus();
            return;
        }

        // With no window and no subscriber, the request is remembered instead of dropped.
        if (_showSettingsFromExternalLaunchRequested is null)
        {
            _hasPendingExternalShowSettingsRequest = true;
            return;
        }

        _showSettingsFromExternalLaunchRequested(this, EventArgs.Empty);
    }

    private static bool VerifySelfIntegrity()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // When the executable path is unavailable, the check is skipped and startup continues.
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return true;

            // Skip integrity check in development/build directories
            var normalized = exe.Replace('\\', '/').ToLowerInvariant();
            // For example, "C:\Src\Bin\Release\SnipLingo.exe" normalizes to
            // "c:/src/bin/release/sniplingo.exe", which contains "/bin/", so the check is skipped.
            if (normalized.Contains("/artifacts/") || normalized.Contains("/bin/") ||
                normalized.Contains("/publish/") || normalized.Contains("/debug/") ||
                normalized.Contains("/release/"))
                return true;

            // Installed executable: store the integrity baseline in local application data.
            // Updates refresh the baseline after a version transition, while same-version
            // replacement remains rejected.
            var baselinePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SnipLingo",
                "integrity.dat");
            // The baseline file holds the hex hash on its first line and the assembly version on
            // its second.
            var hex = ComputeExeHash(exe);
            var assemblyVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? string.Empty;

            if (File.Exists(baselinePath))
            {
                var lines = File.ReadAllLines(baselinePath);
                // Missing lines read as empty strings.
                var stored = lines.Length > 0 ? lines[0].Trim() : string.Empty;
                var storedVersion = lines.Length > 1 ? lines[1].Trim() : string.Empty;

                // The comparison is ordinal and case-sensitive; it matches because the stored hash
                // was written by the same uppercase hex conversion.
                if (!string.Equals(hex, stored, StringComparison.Ordinal))
                {
                    // Same version + different hash = tampered
                    if (string.Equals(assemblyVersion, storedVersion, StringComparison.Ordinal))
                        return false;
                    // Different version = update, proceed to refresh
                    File.WriteAllLines(baselinePath, new[] { hex, assemblyVersion });
                }
            }
            else
            {
                // First run after install: write the trusted hash baseline.
                Directory.CreateDirectory(Path.GetDirectoryName(baselinePath)!);
                // The check passes on the first run, and the baseline is compared on later starts.
                File.WriteAllLines(baselinePath, new[] { hex, assemblyVersion });
            }

            // Reached when the hash matched or the baseline was rewritten for a new version.
            return true;
        }
        catch
        {
            // Don't block startup on integrity check failure
            return true;
        }
    }

    private static string ComputeExeHash(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        // Hashes the whole file and returns 64 uppercase hex characters for the 32-byte digest.
        var hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }
}

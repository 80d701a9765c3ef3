/*
 * Starts the app as a single instance per session. A named mutex decides whether this process is
 * first. Later processes only signal a named event and quit. The first instance watches that event
 * on a background loop and brings its window forward through the UI dispatcher. It also loads and
 * corrects settings, applies the theme, creates the tray and main window, then applies autostart
 * and starts a licence refresh. Failures while logging, crash reporting or signalling are
 * swallowed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using BotPane.Services;

namespace BotPane;

public partial class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// Both names use the Local\ prefix, so instance detection and the show signal apply only
    /// within the current session.
    /// </summary>
    private const string MutexName = @"Local\BotPane.SingleInstance";
    private const string ShowEventName = @"Local\BotPane.ShowWindow";
    private Mutex? _mutex;
    private EventWaitHandle? _showEvent;
    private CancellationTokenSource? _showWatcher;
    private TrayService? _tray;
    private Window? _window;

    public static bool IsExiting { get; private set; }
    public static Window? MainWindow { get; private set; }
    public static FrameworkElement? Root { get; private set; }
    public static TrayService? Tray { get; private set; }

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, args) => ReportCrash(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportCrash(args.ExceptionObject as Exception);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { AppServices.Current.Telegram.Dispose(); } catch (Exception) { } };
    }

    private static void Log(string message)
    {
        try
        {
            string dir = AppServices.Current.Paths.Root;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "startup.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log("startup " + Core.VersionInfo.Display);
        // The mutex is kept in _mutex so this process keeps owning it. firstInstance is false when
        // another process in this session already created it.
        _mutex = new Mutex(true, MutexName, out bool firstInstance);
        if (!firstInstance)
        {
            try
            {
                // OpenExisting throws if the first instance has not created the event yet; the
                // signal is then dropped and this process still exits.
                using var signal = EventWaitHandle.OpenExisting(ShowEventName);
                signal.Set();
            }
            catch (Exception) { }
            Exit();
            return;
        }
        // With AutoReset, each Set wakes the watcher once and the event clears itself, so one
        // later launch produces one show request.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _showWatcher = new CancellationTokenSource();
        var token = _showWatcher.Token;
        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                // The 500 ms timeout lets the loop check the cancellation token about twice a
                // second instead of blocking forever.
                if (_showEvent.WaitOne(500))
                {
                    // The window is shown through Root's dispatcher queue so it runs on the UI
                    // thread; a signal that arrives before Root is assigned is ignored.
                    try { Root?.DispatcherQueue.TryEnqueue(() => (_window as MainWindow)?.ShowAndActivate()); }
                    catch (Exception) { }
                }
            }
        });
        AppServices.Current.Load();
        var settings = AppServices.Current.Settings;
        // A theme name that is not a MacThemeSet value (compared case-insensitively) becomes
        // Violet, and an unknown appearance becomes Dark; the corrected settings are saved at
        // once.
        if (!Enum.TryParse<MacThemeSet>(settings.Theme, true, out _)) settings.Theme = "Violet";
        string appearance = settings.Appearance;
        if (appearance != "Light" && appearance != "Dark" && appearance != "System") settings.Appearance = "Dark";
        AppServices.Current.Save();
        Log("services loaded");
        MacTheme.Apply(AppServices.Current.Settings.Theme, AppServices.Current.Settings.Appearance);
        Log("theme " + AppServices.Current.Settings.Theme + " " + AppServices.Current.Settings.Appearance);
        Tray = new TrayService();
        _tray = Tray;
        _tray.OpenRequested += () => Root?.DispatcherQueue.TryEnqueue(() => (_window as MainWindow)?.ShowAndActivate());
        _tray.ExitRequested += RequestExit;
        Log("tray created");
        _window = new MainWindow();
        MainWindow = _window;
        Root = _window.Content as FrameworkElement;
        Log("window constructed");
        MacTheme.Apply(AppServices.Current.Settings.Theme, AppServices.Current.Settings.Appearance);
        _window.Activate();
        Log("window shown");
        AutostartService.Apply(AppServices.Current.Settings.StartWithWindows);
        // This call is not awaited, so startup does not wait for it.
        _ = RefreshLicenceAsync();
    }

    private static async Task RefreshLicenceAsync()
    {
        // The refresh runs only when a key is stored, and any failure is swallowed.
        try { if (AppServices.Current.Licence.StoredKey is not null) await AppServices.Current.Licence.RefreshAsync(); } catch (Exception) { }
    }

    public static void RequestExit()
    {
        // The flag is set before the window is closed, so it is already true while CloseForExit
        // and Exit run.
        IsExiting = true;
        try { AppServices.Current.Telegram.Dispose(); } catch (Exception) { }
        Tray?.Dispose();
        (MainWindow as MainWindow)?.CloseForExit();
        Current.Exit();
    }

    private static void ReportCrash(Exception? error)
    {
        // When the AppDomain handler gets an exception object that is not an Exception, the
        // as-cast turns it into null and nothing is logged.
        if (error is null) return;
        try
        {
            string dir = AppServices.Current.Paths.Root;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"{DateTimeOffset.Now:O} {error}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}

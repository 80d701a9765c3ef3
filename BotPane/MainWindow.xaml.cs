/*
 * Runs the main chat window of a desktop client that talks to Telegram bots through
 * TelegramService. It signs the user in by resuming a saved session, by a QR link or by phone
 * steps, then loads the bot chats and shows one chat's history. From there the user can send text,
 * files, voice, photos, reactions and inline button answers. Every transcript change goes through
 * _messages and RebuildMessages, which applies the search filter and scrolls to the newest row;
 * local notices sit in the same list with Id 0 and survive history reloads. Service updates are
 * throttled into LoadChatsAsync, and paid features pass through AllowPaid, which reads _freeMode
 * as set by ApplyTrialState.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BotPane.Core.Models;
using BotPane.Core.Telegram;
using BotPane.Core.Updates;
using BotPane.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace BotPane;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Base sizes are in view pixels; ApplySize and MinSize multiply them by the display scale
    /// before touching the window, which works in physical pixels.
    /// </summary>
    private const int BaseWidth = 365;
    private const int BaseHeight = 420;
    private const int BaseMinWidth = 300;
    private const int BaseMinHeight = 360;

    /// <summary>
    /// Every bot chat from the last successful LoadChatsAsync, in the order the service returned
    /// them; ChooseBot_Click relies on that order to map a list index back to a chat.
    /// </summary>
    private readonly List<BotChat> _chats = new();
    /// <summary>
    /// The chat whose history is shown and which receives sends; null means there are no chats, and
    /// ShowSelectedChat then shows the empty state.
    /// </summary>
    private BotChat? _selectedChat;
    /// <summary>
    /// Rows for the selected chat's history, followed by local notices with Id 0. The list is
    /// replaced rather than edited when the theme or scale changes, so code must never keep an old
    /// reference.
    /// </summary>
    private List<MessageRow> _messages = new();
    /// <summary>
    /// Text scale for message rows, kept between 0.8 and 1.6 by SetScale; a row's font size is 11.7
    /// times this value.
    /// </summary>
    private double _scale = 1.0;
    private bool _loaded;
    private string _search = string.Empty;
    /// <summary>
    /// Time of the last accepted service update; OnTelegramUpdated drops any update that arrives
    /// within 700 ms of it.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    private bool _pinned;
    private bool _closingForExit;
    private bool _signedIn;
    /// <summary>
    /// Set while a queued refresh is running so that overlapping updates do not start a second
    /// LoadChatsAsync.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Stays false until the first history load finishes, so auto-read never speaks the backlog
    /// that was already there at startup.
    /// </summary>
    private bool _historyLoaded;
    /// <summary>
    /// Set when resuming failed for a reason other than an expired login; the next RetrySignIn
    /// click then tries to resume again instead of starting a new QR code.
    /// </summary>
    private bool _resumeRetry;
    /// <summary>
    /// Highest message id seen in any history load; only incoming messages with a larger id count
    /// as fresh for auto-read.
    /// </summary>
    private long _lastMessageId;
    private SettingsWindow? _settings;
    private LicenceWindow? _licence;
    private LogWindow? _log;
    /// <summary>
    /// Bumped by every StartQrSignIn; a background sign-in that fails only reports its error if its
    /// captured number still matches, so an abandoned attempt cannot overwrite the screen of a
    /// newer one.
    /// </summary>
    private int _qrGeneration;
    /// <summary>
    /// Id of the message the next send replies to; 0 means no reply, and ClearReply restores 0
    /// after every send.
    /// </summary>
    private long _replyToId;
    private Microsoft.UI.Xaml.Controls.Flyout? _skillsFlyout;
    /// <summary>
    /// True when the licence is the free tier; ApplyTrialState sets it and AllowPaid reads it.
    /// </summary>
    private bool _freeMode;
    /// <summary>
    /// One shared timer, so only the most recent AllowPaid refusal restores the trial strip after
    /// its six seconds.
    /// </summary>
    private DispatcherTimer? _freeHintTimer;

    /// <summary>
    /// Win32 insert-after handles for SetWindowPos: -1 puts the window in the always-on-top band
    /// and -2 takes it out; the two flags keep the current position and size.
    /// </summary>
    private const int HwndTopMost = -1;
    private const int HwndNoTopMost = -2;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoSize = 0x0001;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Looked up on every use, so the window always talks to whatever TelegramService AppServices
    /// currently holds.
    /// </summary>
    private TelegramService Telegram => AppServices.Current.Telegram;
    /// <summary>
    /// The last text that was sent successfully; Retry_Click sends it again.
    /// </summary>
    private string _lastSentText = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        Title = "BotPane";
        // Icon loading is skipped when the file is missing, so a build without Assets/app.ico
        // still starts.
        var window = AppWindow;
        window.Title = "BotPane";
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath)) window.SetIcon(iconPath);
        // The rendered list grows after each layout pass, so keep correcting downwards until it is settled.
        MessagesList.SizeChanged += (_, _) => TranscriptScroll.ChangeView(null, TranscriptScroll.ScrollableHeight, null, true);

        var settings = AppServices.Current.Settings;
        // At this point Content has no XamlRoot yet, so Dpi is 1.0 and the saved size is applied
        // unscaled.
        _scale = settings.ClampedScale;
        ApplySize(settings.WindowWidth, settings.WindowHeight);
        // Enforces the scaled minimum size whenever the user resizes the window, and saves the
        // size that results.
        window.Changed += (_, args) =>
        {
            if (!args.DidSizeChange) return;
            var size = window.Size;
            var (minWidth, minHeight) = MinSize();
            // A size below the minimum is corrected and not saved; the corrected size is saved
            // only when a later size change passes this check.
            if (size.Width < minWidth || size.Height < minHeight)
            {
                window.Resize(new Windows.Graphics.SizeInt32(
                    Math.Max(size.Width, minWidth), Math.Max(size.Height, minHeight)));
                return;
            }
            settings.WindowWidth = size.Width;
            settings.WindowHeight = size.Height;
            AppServices.Current.Save();
        };

        // The title bar colours are painted again on activation, so the caption matches the theme
        // after focus changes.
        Activated += (_, _) => PaintChrome();
        Closed += OnClosed;
        AppServices.Current.Telegram.Updated += OnTelegramUpdated;
        // Follows system theme changes. The handler is removed in OnClosed when the app really
        // exits.
        MacTheme.Changed += ApplyTheme;
        ApplyTheme();
        UpdateScaleLabel();
        // The first load decides between the sign-in screen and the chat, because the dialogs it
        // may show need a XamlRoot that only exists after the element has loaded.
        Root.Loaded += (_, _) => OnLoaded();
    }

    /// <summary>
    /// Minimum window size in physical pixels; for example at a scale of 1.5 this gives (450, 540).
    /// </summary>
    private (int, int) MinSize()
    {
        var dpi = Dpi;
        return ((int)Math.Round(BaseMinWidth * dpi), (int)Math.Round(BaseMinHeight * dpi));
    }

    /// <summary>
    /// Falls back to 1.0 while the window has no content root, which happens during construction.
    /// </summary>
    private double Dpi => Content?.XamlRoot?.RasterizationScale ?? 1.0;

    /// <summary>
    /// Scales the requested view size to pixels, keeps it between the minimum and the work area
    /// minus a margin, and centres it. At scale 1.5 a 365×420 request on a 1920×1040 work area
    /// becomes 548×630 placed at (686, 205) from the work area origin.
    /// </summary>
    private void ApplySize(int width, int height)
    {
        var dpi = Dpi;
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var (minWidth, minHeight) = MinSize();
        var w = Math.Min(Math.Max((int)Math.Round(width * dpi), minWidth), display.Width - 48);
        var h = Math.Min(Math.Max((int)Math.Round(height * dpi), minHeight), display.Height - 96);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            display.X + (display.Width - w) / 2, display.Y + (display.Height - h) / 2, w, h));
    }

    /// <summary>
    /// Pushes the current MacTheme colours onto every themed control, rebuilds the message rows in
    /// the new colours and repaints the title bar. It is also the place where ApplyTrialState runs,
    /// so the licence strip and _freeMode are refreshed on every theme change and on pin toggles.
    /// </summary>
    private void ApplyTheme()
    {
        Root.RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light;
        Root.Background = Brush(MacTheme.Window);
        Toolbar.Background = Brush(MacTheme.Window);
        TranscriptScroll.Background = Brush(MacTheme.Transcript);
        ContentHost.Background = Brush(MacTheme.Transcript);
        ComposerBar.Background = Brush(MacTheme.Composer);
        ComposerBar.BorderBrush = Brush(MacTheme.Border);
        ReplyStrip.Background = Brush(MacTheme.Transcript);
        ReplyStrip.BorderBrush = Brush(MacTheme.Border);
        ApplyTrialState();
        var mainText = Brush(MacTheme.Text);
        var secondary = Brush(MacTheme.Secondary);
        ReplyLabel.Foreground = secondary;
        ScaleLabel.Foreground = secondary;
        SignInHeading.Foreground = mainText;
        SignInIntro.Foreground = secondary;
        SignInStatus.Foreground = secondary;
        PhoneStatus.Foreground = secondary;
        // The empty state's first text block is its heading and its second is the hint; any
        // further text blocks keep their own colours.
        var labels = EmptyState.Children.OfType<TextBlock>().ToList();
        if (labels.Count > 0) labels[0].Foreground = mainText;
        if (labels.Count > 1) labels[1].Foreground = secondary;
        SearchBox.Background = Brush(MacTheme.Composer);
        SearchBox.BorderBrush = Brush(MacTheme.Border);
        SearchBox.Foreground = mainText;
        ComposerBox.Foreground = mainText;
        ComposerBox.PlaceholderForeground = secondary;
        PhoneInput.Background = Brush(MacTheme.Composer);
        PhoneInput.BorderBrush = Brush(MacTheme.Border);
        PhoneInput.Foreground = mainText;
        PhoneToggle.Foreground = Brush(MacTheme.Bot);
        RefreshCode.Foreground = Brush(MacTheme.Bot);
        // Composer buttons get a faint accent fill behind their icons.
        var accent = Color.FromArgb(0x2E, MacTheme.Bot.R, MacTheme.Bot.G, MacTheme.Bot.B);
        SendButton.Background = Brush(accent);
        SendButton.Foreground = Brush(MacTheme.Bot);
        AttachButton.Background = Brush(accent);
        AttachButton.Foreground = Brush(MacTheme.Bot);
        RetryButton.Background = Brush(accent);
        RetryButton.Foreground = Brush(MacTheme.Secondary);
        ClearButton.Background = Brush(accent);
        ClearButton.Foreground = Brush(MacTheme.Secondary);
        MicButton.Background = Brush(accent);
        MicButton.Foreground = Brush(MacTheme.Bot);
        // Pin is accent-coloured while the window is kept on top.
        PinButton.Foreground = Brush(_pinned ? MacTheme.Bot : MacTheme.Secondary);
        MenuButton.Foreground = Brush(MacTheme.Secondary);
        SmallerButton.Foreground = Brush(MacTheme.Bot);
        LargerButton.Foreground = Brush(MacTheme.Bot);
        // Rows store their colours, so each row is recreated with the new theme before the list is
        // rebound.
        _messages = _messages.Select(m => m.WithTheme()).ToList();
        RebuildMessages();
        PaintChrome();
        MacTheme.ApplyAccentResources();
    }

    /// <summary>
    /// Colours the system caption and its buttons for the active, hover, pressed and inactive
    /// states, because the title bar does not follow the XAML theme.
    /// </summary>
    private void PaintChrome()
    {
        var chrome = AppWindow.TitleBar;
        chrome.BackgroundColor = MacTheme.Window;
        chrome.ForegroundColor = MacTheme.Text;
        chrome.ButtonBackgroundColor = MacTheme.Window;
        chrome.ButtonForegroundColor = MacTheme.Text;
        chrome.ButtonHoverBackgroundColor = MacTheme.ButtonSurface;
        chrome.ButtonHoverForegroundColor = MacTheme.Text;
        chrome.ButtonPressedBackgroundColor = MacTheme.Border;
        chrome.ButtonPressedForegroundColor = MacTheme.Text;
        chrome.ButtonInactiveBackgroundColor = MacTheme.Window;
        chrome.ButtonInactiveForegroundColor = MacTheme.Secondary;
        chrome.InactiveBackgroundColor = MacTheme.Window;
        chrome.InactiveForegroundColor = MacTheme.Secondary;
    }

    private static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// Loaded can fire more than once, so _loaded ensures the sign-in flow starts only once.
    /// </summary>
    private async void OnLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        ApplyTheme();
        // The free-tier notice goes into the transcript as a local row, so it stays visible after
        // the history loads.
        if (!AppServices.Current.Licence.Status().PermitsWork)
        {
            AddLocalNotice("Free version. Text chat, search and copy keep working. A licence key unlocks attachments, voice, reading replies aloud, the Agent and Windows control.");
        }
        // Without API credentials no sign-in path can work, so the QR area is hidden and only the
        // message remains.
        if (!TelegramCredentials.IsConfigured)
        {
            ShowSignedOut();
            QrArea.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            QrSpinner.IsActive = false;
            SignInStatus.Text = "This build is missing its Telegram API credentials.";
            return;
        }
        // A live session goes straight to the chats; otherwise the saved session is tried before
        // any new code is requested.
        if (Telegram.IsSignedIn) { await EnterSignedInAsync(); return; }
        await ResumeOrSignInAsync();
    }

    /// <summary>
    /// Chooses between resuming, restoring the session backup and a fresh QR sign-in, based on the
    /// error text from the last resume attempt. An empty reason, an AUTH_KEY error or a
    /// phone_number error counts as an expired login; any other error counts as a connection
    /// problem and leaves the session untouched.
    /// </summary>
    private async Task ResumeOrSignInAsync()
    {
        if (Telegram.HasSession)
        {
            // Resuming runs on a worker thread, so the window keeps responding while it connects.
            var resumed = await Task.Run(Telegram.ResumeAsync);
            if (resumed && Telegram.IsSignedIn) { await EnterSignedInAsync(); return; }
            var reason = Telegram.LastResumeError ?? string.Empty;
            // The live session is gone; try the saved session backup before dropping to the QR screen.
            if (reason.Contains("phone_number") && Telegram.RestoreSessionBackup())
            {
                resumed = await Task.Run(Telegram.ResumeAsync);
                if (resumed && Telegram.IsSignedIn) { await EnterSignedInAsync(); return; }
            }
            if (string.IsNullOrEmpty(reason) || reason.Contains("AUTH_KEY") || reason.Contains("phone_number"))
            {
                // The server really did drop the login, so a fresh code is the only way in.
                Telegram.ResetSession();
                StartQrSignIn();
                SignInStatus.Text = "The saved Telegram session expired. Scan the new code to link again.";
            }
            else
            {
                // Saved login is intact but could not reach Telegram. Do not ask for a new code — that could invalidate the session.
                ShowSignedOut();
                _resumeRetry = true;
                QrArea.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                PhoneSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                PhoneToggle.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                QrSpinner.IsActive = false;
                SignInHeading.Text = "Could not reconnect to Telegram";
                SignInIntro.Text = "The saved session did not connect. Check the network, then try again.";
                SignInStatus.Text = string.Empty;
                RetrySignIn.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                return;
            }
        }
        else StartQrSignIn();
    }

    /// <summary>
    /// After a connection failure the first click only retries the resume; later clicks, or clicks
    /// after a failed QR attempt, discard the session and start a new QR sign-in.
    /// </summary>
    private async void RetrySignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_resumeRetry) { _resumeRetry = false; await ResumeOrSignInAsync(); return; }
        Telegram.ResetSession();
        StartQrSignIn();
    }

    /// <summary>
    /// Hides everything that needs a signed-in chat; the caller decides which sign-in parts to
    /// show.
    /// </summary>
    private void ShowSignedOut()
    {
        SignInPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        TranscriptScroll.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        EmptyState.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ComposerBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        SearchBox.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        PinButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        SmallerButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ScaleLabel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        LargerButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// Brings back the toolbar controls; whether the transcript or the empty state shows is left to
    /// ShowSelectedChat.
    /// </summary>
    private void ShowChat()
    {
        SignInPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        SearchBox.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        PinButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SmallerButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ScaleLabel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        LargerButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// Resets the sign-in screen, then runs the QR login in the background. The service calls
    /// ShowQr with each login link and PromptPasswordAsync if two-step verification is on. Every UI
    /// change is queued back to the dispatcher, because the background task may not touch controls.
    /// </summary>
    private void StartQrSignIn()
    {
        ShowSignedOut();
        QrArea.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        PhoneSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        PhoneToggle.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        SignInHeading.Text = "Scan this code with Telegram";
        SignInIntro.Text = "On your phone open Telegram, then Settings → Devices → Link Desktop Device.";
        SignInStatus.Text = "Requesting a sign-in code…";
        QrSpinner.IsActive = true;
        QrImage.Source = null;
        RetrySignIn.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        var generation = ++_qrGeneration;
        // Fire and forget: any failure is caught inside, logged to signin.log and shown on the
        // sign-in screen.
        _ = Task.Run(async () =>
        {
            try
            {
                await Telegram.SignInWithQrAsync(
                    url => DispatcherQueue.TryEnqueue(() => ShowQr(url)),
                    PromptPasswordAsync);
                DispatcherQueue.TryEnqueue(async () => await EnterSignedInAsync());
            }
            catch (Exception ex)
            {
                // Logging is best effort; a failed write must not hide the sign-in error from the
                // user.
                try
                {
                    var dir = AppServices.Current.Paths.LogsDirectory;
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "signin.log"),
                        $"{DateTimeOffset.Now:O} {ex}{Environment.NewLine}");
                }
                catch { }
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != _qrGeneration) return;
                    QrSpinner.IsActive = false;
                    RetrySignIn.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    SignInStatus.Text = "Sign-in did not finish. Telegram may have expired the code. Try again.";
                });
            }
        });
    }

    /// <summary>
    /// Discards the current session first, so the service starts a new login rather than continuing
    /// the old one.
    /// </summary>
    private void RefreshCode_Click(object sender, RoutedEventArgs e)
    {
        Telegram.ResetSession();
        StartQrSignIn();
    }

    /// <summary>
    /// Shows or hides the phone sign-in fields and focuses the phone box when they appear.
    /// </summary>
    private void PhoneToggle_Click(object sender, RoutedEventArgs e)
    {
        PhoneSection.Visibility = PhoneSection.Visibility == Microsoft.UI.Xaml.Visibility.Visible
            ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        if (PhoneSection.Visibility == Microsoft.UI.Xaml.Visibility.Visible) PhoneInput.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Renders the login link as a PNG with QRCoder at 8 pixels per module and medium error
    /// correction, then loads it into a BitmapImage through an in-memory stream. A failure leaves
    /// the spinner off and puts the error text on the screen.
    /// </summary>
    private async void ShowQr(string url)
    {
        try
        {
            // Draw the login link locally. The tg://login URL carries a one-time token,
            // so it must never be sent to an outside service.
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            var image = new BitmapImage();
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // The writer is disposed before the image reads the stream, so all bytes are stored
            // first.
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
            }
            await image.SetSourceAsync(stream);
            QrImage.Source = image;
            QrSpinner.IsActive = false;
            SignInStatus.Text = "Waiting for you to approve the sign-in on your phone.";
        }
        catch (Exception ex)
        {
            QrSpinner.IsActive = false;
            SignInStatus.Text = "The QR code could not be drawn. " + ex.Message;
        }
    }

    /// <summary>
    /// Called from the background sign-in task. The dialog is shown on the UI thread, and the
    /// TaskCompletionSource hands its answer back to the caller. Cancel or any failure yields an
    /// empty string, and TrySetResult keeps only the first result.
    /// </summary>
    private Task<string> PromptPasswordAsync()
    {
        var completion = new TaskCompletionSource<string>();
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                var box = new PasswordBox { PlaceholderText = "Telegram password" };
                var dialog = new ContentDialog
                {
                    RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
                    Title = "Two-step verification",
                    Content = box,
                    PrimaryButtonText = "Continue",
                    CloseButtonText = "Cancel",
                    XamlRoot = Content.XamlRoot,
                };
                var result = await dialog.ShowAsync();
                completion.TrySetResult(result == ContentDialogResult.Primary ? box.Password : string.Empty);
            }
            catch { completion.TrySetResult(string.Empty); }
        });
        return completion.Task;
    }

    /// <summary>
    /// Sends the typed value as the next phone sign-in step. A null answer means the login is
    /// complete; any other answer names what Telegram wants next, and the box is cleared for it.
    /// The button is disabled while the step runs, so the same step is not sent twice.
    /// </summary>
    private async void PhoneContinue_Click(object sender, RoutedEventArgs e)
    {
        var value = PhoneInput.Text.Trim();
        if (string.IsNullOrEmpty(value)) return;
        PhoneButton.IsEnabled = false;
        PhoneStatus.Text = string.Empty;
        try
        {
            var next = await Task.Run(() => Telegram.SignInStepAsync(value));
            if (next is null) { await EnterSignedInAsync(); return; }
            PhoneInput.Text = string.Empty;
            PhoneStatus.Text = next switch
            {
                "verification_code" => "Enter the code Telegram just sent you, then Continue.",
                "password" => "Enter your Telegram two-step password, then Continue.",
                "name" => "Enter your first and last name, then Continue.",
                _ => $"Telegram needs {next}.",
            };
        }
        catch (Exception ex) { PhoneStatus.Text = ex.Message; }
        finally { PhoneButton.IsEnabled = true; }
    }

    /// <summary>
    /// Marks the window signed in, saves a positive user id to the settings and the service, then
    /// loads the chats and shows the selected one. During a trial it also adds a notice with the
    /// days left, rounded up and never below 0: an expiry 2.3 days away shows 3.
    /// </summary>
    private async Task EnterSignedInAsync()
    {
        _signedIn = true;
        if (Telegram.UserId > 0)
        {
            AppServices.Current.Settings.TelegramUserId = Telegram.UserId;
            Telegram.KnownUserId = Telegram.UserId;
            AppServices.Current.Save();
        }
        await LoadChatsAsync();
        ShowChat();
        ShowSelectedChat();
        var licence = AppServices.Current.Licence.Status();
        if (licence is { Kind: BotPane.Core.Licensing.LicenceStateKind.Trial, ExpiresAt: { } expires })
        {
            var days = Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays));
            AddLocalNotice($"Trial: {days} days left. A licence key keeps BotPane working after the trial.");
        }
    }

    /// <summary>
    /// With no chat it shows the empty state and hides the composer; otherwise it shows the
    /// transcript and puts the chat title into the placeholder and the window title.
    /// </summary>
    private void ShowSelectedChat()
    {
        if (_selectedChat is null)
        {
            TranscriptScroll.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            EmptyState.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ComposerBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        EmptyState.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        TranscriptScroll.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ComposerBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ComposerBox.PlaceholderText = "Message " + _selectedChat.Title;
        AppWindow.Title = "BotPane — " + _selectedChat.Title;
    }

    /// <summary>
    /// Replaces the chat list and restores the saved chat by id, falling back to the first chat,
    /// then saves the choice and loads its history. When there are no chats, only the local notices
    /// stay in the transcript.
    /// </summary>
    private async Task LoadChatsAsync()
    {
        try
        {
            var chats = await Task.Run(() => Telegram.LoadChatsAsync());
            _chats.Clear();
            _chats.AddRange(chats);
            var settings = AppServices.Current.Settings;
            _selectedChat = _chats.FirstOrDefault(chat => chat.Id == settings.SelectedChatId) ?? _chats.FirstOrDefault();
            if (_selectedChat is not null)
            {
                settings.SelectedChatId = _selectedChat.Id;
                settings.SelectedChatTitle = _selectedChat.Title;
                AppServices.Current.Save();
                await LoadHistoryAsync();
            }
            else
            {
                _messages = _messages.Where(message => message.Id == 0).ToList();
                RebuildMessages();
            }
            // A tray badge makes unread work visible when the window is behind others.
            App.Tray?.SetUnread(_selectedChat?.Unread ?? 0);
        }
        catch (Exception ex)
        {
            // An unregistered or invalid auth key means the login has expired, not that Telegram is down.
            if (ex.Message.Contains("AUTH_KEY_UNREGISTERED") || ex.Message.Contains("AUTH_KEY_INVALID"))
            {
                Telegram.ResetSession();
                _signedIn = false;
                StartQrSignIn();
                SignInStatus.Text = "The saved Telegram session expired. Scan the new code to link again.";
                return;
            }
            SignInStatus.Text = "Telegram could not load your bots. " + ex.Message;
        }
    }

    /// <summary>
    /// Loads the last 60 messages of the selected chat, which is captured first so a later switch
    /// does not change which chat is read. Fresh incoming text is read aloud when auto-read is on,
    /// outside the free tier and only after the first load. The chat is then marked read.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        var chat = _selectedChat;
        if (chat is null) return;
        try
        {
            var history = await Task.Run(() => Telegram.LoadHistoryAsync(chat, 60));
            // Local notices (id 0) are not in the history, so they are kept after it.
            _messages = history.Select(ToRow).Concat(_messages.Where(message => message.Id == 0)).ToList();
            RebuildMessages();

            var settings = AppServices.Current.Settings;
            if (_historyLoaded && settings.AutoReadMessages && !_freeMode)
            {
                // Speak only what arrived since the last load, never the whole history.
                var fresh = history.Where(message => message.Id > _lastMessageId && !message.IsOutgoing).ToList();
                if (fresh.Count > 0)
                    ReadAloudService.Speak(string.Join(" ", fresh.Select(message => message.Text)),
                        settings.ReadAloudVoice, false);
            }
            // The last history entry supplies the newest id; Math.Max keeps _lastMessageId from
            // moving backwards.
            if (history.Count > 0) _lastMessageId = Math.Max(_lastMessageId, history[^1].Id);
            _historyLoaded = true;
            await Telegram.MarkReadAsync(chat);
        }
        catch (Exception ex)
        {
            SignInStatus.Text = "Messages unavailable. " + ex.Message;
        }
    }

    /// <summary>
    /// Turns a service message into a display row: the time shown as, for example, 3:07 PM, a font
    /// size of 11.7 times the scale, and account or bot colour depending on direction.
    /// </summary>
    private MessageRow ToRow(ChatMessage message) => new(
        message.Id,
        message.Text,
        message.Date.ToString("h:mm tt"),
        message.IsOutgoing,
        11.7 * _scale,
        message.IsOutgoing ? MacTheme.Account : MacTheme.Bot,
        MacTheme.Text,
        MacTheme.Secondary,
        message.Media,
        message.Actions,
        message.CodeLanguage,
        message.CodeSource);

    /// <summary>
    /// Shows all rows, or only those containing the search text in any letter case. The scroll to
    /// the end is queued twice because item heights are only known after layout, and the second
    /// pass catches rows that grew in between.
    /// </summary>
    private void RebuildMessages()
    {
        var visible = string.IsNullOrWhiteSpace(_search)
            ? _messages
            : _messages.Where(message => message.Text.Contains(_search, StringComparison.CurrentCultureIgnoreCase)).ToList();
        MessagesList.ItemsSource = visible;
        // Scroll to the newest message after layout, and once more on the next pass.
        DispatcherQueue.TryEnqueue(() =>
        {
            MessagesList.UpdateLayout();
            TranscriptScroll.ChangeView(null, TranscriptScroll.ScrollableHeight, null);
            DispatcherQueue.TryEnqueue(() =>
                TranscriptScroll.ChangeView(null, TranscriptScroll.ScrollableHeight, null));
        });
    }

    /// <summary>
    /// Service updates can come in bursts and from other threads. Updates within 700 ms of the last
    /// accepted one, or while a refresh runs, are dropped rather than deferred, and the refresh
    /// itself is queued onto the UI thread.
    /// </summary>
    private void OnTelegramUpdated()
    {
        if ((DateTime.UtcNow - _lastRefresh).TotalMilliseconds < 700 || _refreshing) return;
        _lastRefresh = DateTime.UtcNow;
        DispatcherQueue.TryEnqueue(async () =>
        {
            // The flag is checked again on the UI thread, because an earlier queued refresh may
            // have started in the meantime.
            if (_refreshing || !_signedIn) return;
            _refreshing = true;
            try { await LoadChatsAsync(); ShowChat(); ShowSelectedChat(); }
            finally { _refreshing = false; }
        });
    }

    /// <summary>
    /// Offers the chats in a dialog, with unread counts in the labels, and preselects the current
    /// chat; if the current chat is not found, FindIndex returns -1 and the first row is used. The
    /// chosen chat is saved and its history loaded.
    /// </summary>
    private async void ChooseBot_Click(object sender, RoutedEventArgs e)
    {
        if (_chats.Count == 0) await LoadChatsAsync();
        if (_chats.Count == 0) return;
        var list = new ListView
        {
            ItemsSource = _chats.Select(chat => chat.Unread > 0 ? $"{chat.Title}  ({chat.Unread} unread)" : chat.Title).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260,
            SelectedIndex = _selectedChat is null ? 0 : Math.Max(0, _chats.FindIndex(chat => chat.Id == _selectedChat.Id)),
        };
        var dialog = new ContentDialog
        {
            RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Choose a bot",
            Content = list,
            PrimaryButtonText = "Use bot",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || list.SelectedIndex < 0) return;
        // The list was built from _chats in order, so the selected index is also the chat's index.
        _selectedChat = _chats[list.SelectedIndex];
        var settings = AppServices.Current.Settings;
        settings.SelectedChatId = _selectedChat.Id;
        settings.SelectedChatTitle = _selectedChat.Title;
        AppServices.Current.Save();
        ShowSelectedChat();
        await LoadHistoryAsync();
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    /// <summary>
    /// Enter sends and is marked handled; with Shift held the key is left to the text box.
    /// </summary>
    private async void Composer_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        if (shift.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
        e.Handled = true;
        await SendAsync();
    }

    /// <summary>
    /// Routes the composer text: a leading /ask goes to the Agent, a leading /win goes to
    /// WindowsAutomation, and anything else is sent to the selected chat. The send button is
    /// disabled while a message is in flight. A successful send remembers the text for Retry,
    /// clears the draft and reply target, and reloads the history.
    /// </summary>
    private async Task SendAsync()
    {
        var chat = _selectedChat;
        var text = ComposerBox.Text;
        // /ask goes to the Agent instead of being sent to the chat.
        if (text.TrimStart().StartsWith("/ask", StringComparison.OrdinalIgnoreCase))
        {
            if (!AllowPaid("the Agent")) return;
            // Drops the four-character command and trims, so "/ask  hello " becomes "hello".
            var rest = text.TrimStart()[4..].Trim();
            if (rest.Length > 0)
            {
                ComposerBox.Text = string.Empty;
                AddLocalNotice("Asking the agent…");
                try
                {
                    var settings = AppServices.Current.Settings;
                    var key = AgentClient.LoadKey() ?? string.Empty;
                    // A missing key is passed as an empty string; the reply and any error both
                    // appear as local notices.
                    var reply = await AgentClient.AskAsync(settings.AgentEndpoint, settings.AgentModel, key, rest);
                    AddLocalNotice(reply);
                }
                catch (Exception ex) { AddLocalNotice("Agent error: " + ex.Message); }
                return;
            }
        }
        // /win drives Windows directly, gated by access level.
        if (text.TrimStart().StartsWith("/win", StringComparison.OrdinalIgnoreCase))
        {
            if (!AllowPaid("Windows control")) return;
            var rest = text.TrimStart()[4..].Trim();
            // The access level is copied from the settings before every command, so a change in
            // Settings takes effect on the next /win.
            WindowsAutomation.AccessLevel = AppServices.Current.Settings.AccessLevel;
            var output = WindowsAutomation.Execute(rest);
            ComposerBox.Text = string.Empty;
            AddLocalNotice(output);
            return;
        }
        if (chat is null || string.IsNullOrWhiteSpace(text)) return;
        SendButton.IsEnabled = false;
        try
        {
            await Telegram.SendMessageAsync(chat, text, _replyToId);
            _lastSentText = text;
            RetryButton.IsEnabled = true;
            ComposerBox.Text = string.Empty;
            ClearReply();
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "The message was not sent. " + ex.Message; }
        finally { SendButton.IsEnabled = true; }
    }

    /// <summary>
    /// Appends a row with Id 0 that exists only in this window; history reloads keep such rows
    /// after the fetched messages.
    /// </summary>
    private void AddLocalNotice(string text)
    {
        _messages.Add(new MessageRow(0, text, DateTime.Now.ToString("h:mm tt"), false, 11.7 * _scale,
            MacTheme.Bot, MacTheme.Text, MacTheme.Secondary, null, null, null, null));
        RebuildMessages();
        DispatcherQueue.TryEnqueue(() => TranscriptScroll.ChangeView(null, TranscriptScroll.ScrollableHeight, null));
    }

    /// <summary>
    /// Each message template puts its row in the Tag of its buttons; this returns null for any
    /// other sender.
    /// </summary>
    private static MessageRow? RowFrom(object sender) => (sender as FrameworkElement)?.Tag as MessageRow;

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is { } row)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(row.CodeSource);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is { } row)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(row.Text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
    }

    /// <summary>
    /// Reads one message aloud with the chosen voice and the user's pause-other-audio setting; this
    /// is a paid feature.
    /// </summary>
    private void ReadMessage_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is not { } row) return;
        if (!AllowPaid("reading replies aloud")) return;
        var settings = AppServices.Current.Settings;
        ReadAloudService.Speak(row.Text, settings.ReadAloudVoice, settings.PauseOtherAudio);
    }

    /// <summary>
    /// Marks a message as the reply target and shows a one-line preview: line breaks become spaces,
    /// and text longer than 60 characters is cut to 60 plus an ellipsis.
    /// </summary>
    private void ReplyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is not { } row) return;
        _replyToId = row.Id;
        var preview = row.Text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (preview.Length > 60) preview = preview[..60] + "…";
        ReplyLabel.Text = (row.IsOutgoing ? "You: " : "Bot: ") + preview;
        ReplyStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ComposerBox.Focus(FocusState.Programmatic);
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => ClearReply();

    private void ClearReply()
    {
        _replyToId = 0;
        ReplyStrip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ReplyLabel.Text = string.Empty;
    }

    private async void ReactionUp_Click(object sender, RoutedEventArgs e) => await ReactAsync(sender, "👍");

    private async void ReactionDown_Click(object sender, RoutedEventArgs e) => await ReactAsync(sender, "👎");

    /// <summary>
    /// Sends the emoji as a reaction to the row's message in the selected chat, then reloads the
    /// history so the reaction shows.
    /// </summary>
    private async Task ReactAsync(object sender, string emoji)
    {
        if (RowFrom(sender) is not { } row) return;
        if (_selectedChat is not { } chat) return;
        try
        {
            await Telegram.SendReactionAsync(chat, row.Id, emoji);
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Reaction failed. " + ex.Message; }
    }

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is not { } row) return;
        if (_selectedChat is not { } chat) return;
        try
        {
            await Telegram.DeleteMessageAsync(chat, row.Id);
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Delete failed. " + ex.Message; }
    }

    private async void OpenMedia_Click(object sender, RoutedEventArgs e)
    {
        if (RowFrom(sender) is not { } row) return;
        var path = row.MediaPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // Images preview in a dialog; everything else opens with its default app.
        if (row.Media?.Kind == Core.Telegram.MediaKind.Image)
        {
            try
            {
                var view = new WebView2 { Width = 700, Height = 720 };
                var dialog = new ContentDialog
                {
                    RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
                    Title = row.MediaName, Content = view,
                    CloseButtonText = "Close", XamlRoot = Content.XamlRoot,
                };
                view.Source = new Uri("file:///" + path.Replace('\\', '/'));
                await dialog.ShowAsync();
                return;
            }
            catch { }
        }
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Keeps at most one log window; the reference is cleared when it closes, so the next click
    /// creates a new one.
    /// </summary>
    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (_log is null)
        {
            _log = new LogWindow();
            _log.Closed += (_, _) => _log = null;
        }
        _log.Activate();
    }

    private void PlayMedia_Click(object sender, RoutedEventArgs e) => OpenMedia_Click(sender, e);

    /// <summary>
    /// Copies the attachment into Downloads under the user profile with the same file name,
    /// replacing a file of that name.
    /// </summary>
    private void SaveMedia_Click(object sender, RoutedEventArgs e)
    {
        var path = RowFrom(sender)?.MediaPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, target, overwrite: true);
        }
        catch (Exception ex) { AddLocalNotice("Save failed. " + ex.Message); }
    }

    /// <summary>
    /// Sends a picked file to the selected chat, using the composer text as its caption and the
    /// current reply target. The picker must be tied to this window's handle before it can open in
    /// a desktop app.
    /// </summary>
    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (!AllowPaid("sending files")) return;
        if (_selectedChat is not { } chat) return;
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        try
        {
            await Telegram.SendFileAsync(chat, file.Path, ComposerBox.Text, _replyToId);
            ComposerBox.Text = string.Empty;
            ClearReply();
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Attachment failed. " + ex.Message; }
    }

    /// <summary>
    /// Link buttons open only http, https or tg links; other buttons send their callback data for
    /// their own message and then reload the history to show the bot's answer.
    /// </summary>
    private async void InlineAction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not MessageAction action) return;
        // Link buttons just open the web page.
        if (!string.IsNullOrEmpty(action.Url))
        {
            if (!IsLinkButtonUrl(action.Url)) return;
            try { Process.Start(new ProcessStartInfo { FileName = action.Url, UseShellExecute = true }); }
            catch { }
            return;
        }
        if (_selectedChat is not { } chat || action.Data is null) return;
        try
        {
            await Telegram.AnswerInlineAsync(chat, action.MessageId, action.Data);
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Button failed. " + ex.Message; }
    }

    // Telegram link buttons carry web or tg:// links only.
    private static bool IsLinkButtonUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
            || string.Equals(uri.Scheme, "tg", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One recorder for the window, so IsRecording tells the microphone button whether this click
    /// starts or stops.
    /// </summary>
    private readonly AudioRecorder _recorder = new();

    /// <summary>
    /// The first click starts recording into the media folder and changes the button glyph. The
    /// second click stops, restores the glyph and sends the file like an attachment, with the draft
    /// as its caption. No file means nothing is sent.
    /// </summary>
    private async void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (!AllowPaid("voice notes")) return;
        if (_selectedChat is not { } chat) return;
        if (_recorder.IsRecording)
        {
            var path = _recorder.Stop();
            MicButton.Content = "\uE720";
            if (path is null || !File.Exists(path)) return;
            try
            {
                await Telegram.SendFileAsync(chat, path, ComposerBox.Text, _replyToId);
                ComposerBox.Text = string.Empty;
                ClearReply();
                await LoadHistoryAsync();
            }
            catch (Exception ex) { SignInStatus.Text = "Voice message failed. " + ex.Message; }
            return;
        }
        try
        {
            _recorder.Start(AppServices.Current.Paths.MediaDirectory);
            MicButton.Content = "\uE71A";
            SignInStatus.Text = "Recording. Press the microphone again to stop and send.";
        }
        catch (Exception ex) { SignInStatus.Text = "Microphone unavailable. " + ex.Message; }
    }

    private void ClearDraft_Click(object sender, RoutedEventArgs e)
    {
        ComposerBox.Text = string.Empty;
        ClearReply();
    }

    /// <summary>
    /// Sends the last successful text again, without a reply target, then reloads the history.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedChat is not { } chat || string.IsNullOrWhiteSpace(_lastSentText)) return;
        try
        {
            await Telegram.SendMessageAsync(chat, _lastSentText, 0);
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Retry failed. " + ex.Message; }
    }

    private void Composer_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        var text = ComposerBox.Text;
        // A trailing "@" at the start of a word opens the skills picker.
        var triggered = text.EndsWith("@") && (text.Length == 1 || char.IsWhiteSpace(text[^2]));
        if (!triggered) { _skillsFlyout?.Hide(); return; }
        var skills = SkillsService.All();
        if (skills.Count == 0) return;
        var panel = new StackPanel { Spacing = 2 };
        var flyout = new Flyout { Placement = FlyoutPlacementMode.Top };
        foreach (var skill in skills.Take(12))
        {
            var button = new Button
            {
                Content = skill.Description.Length > 0 ? $"{skill.Name} — {skill.Description}" : skill.Name,
                Tag = skill.Name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Click += (clickSender, _) =>
            {
                var name = (clickSender as Button)?.Tag as string ?? string.Empty;
                ComposerBox.Text = text + name + " ";
                ComposerBox.SelectionStart = ComposerBox.Text.Length;
                flyout.Hide();
            };
            panel.Children.Add(button);
        }
        flyout.Content = new ScrollViewer { Content = panel, MaxHeight = 260, Width = 300 };
        flyout.ShowAt(ComposerBox);
        // Only the newest flyout is remembered, so the next change of text can hide it.
        _skillsFlyout = flyout;
    }

    private async void Skills_Click(object sender, RoutedEventArgs e)
    {
        var skills = SkillsService.All();
        var text = skills.Count == 0
            ? "No skills found in %USERPROFILE%\\.agents\\skills."
            : string.Join("\n", skills.Select(skill => "• " + skill.Name));
        var dialog = new ContentDialog
        {
            RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Skills",
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 },
            CloseButtonText = "Close",
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Captures a photo into the media folder, lets the user crop it and sends the result like an
    /// attachment. Cancelling the crop dialog sends nothing; a camera failure stops before the
    /// dialog opens.
    /// </summary>
    private async void TakePhoto_Click(object sender, RoutedEventArgs e)
    {
        if (!AllowPaid("taking photos")) return;
        if (_selectedChat is not { } chat) return;
        string saved;
        try { saved = await CameraCapture.CaptureAsync(AppServices.Current.Paths.MediaDirectory); }
        catch (Exception ex) { SignInStatus.Text = "Camera unavailable. " + ex.Message; return; }

        var photo = await PhotoCropDialog.ShowAsync(Content.XamlRoot, saved, MacTheme.IsDark);
        if (photo is null) return; // cancelled

        try
        {
            await Telegram.SendFileAsync(chat, photo, ComposerBox.Text, _replyToId);
            ComposerBox.Text = string.Empty;
            ClearReply();
            await LoadHistoryAsync();
        }
        catch (Exception ex) { SignInStatus.Text = "Photo send failed. " + ex.Message; }
    }

    /// <summary>
    /// Each keystroke refilters the full list of rows, so clearing the box shows every row again.
    /// </summary>
    private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        _search = SearchBox.Text;
        RebuildMessages();
    }

    private void SmallerText_Click(object sender, RoutedEventArgs e) => SetScale(_scale - 0.1);
    private void LargerText_Click(object sender, RoutedEventArgs e) => SetScale(_scale + 0.1);

    /// <summary>
    /// Rounds to one decimal so that repeated 0.1 steps do not drift, then clamps to 0.8–1.6. From
    /// 1.0, Smaller gives 0.9, the label shows 90% and the rows get font size 10.53. The value is
    /// saved and every row is rebuilt at the new size.
    /// </summary>
    private void SetScale(double value)
    {
        _scale = Math.Clamp(Math.Round(value, 1), 0.8, 1.6);
        AppServices.Current.Settings.MessageScale = _scale;
        AppServices.Current.Save();
        UpdateScaleLabel();
        _messages = _messages.Select(message => message.WithFontSize(11.7 * _scale)).ToList();
        RebuildMessages();
    }

    private void UpdateScaleLabel() => ScaleLabel.Text = $"{_scale * 100:0}%";

    /// <summary>
    /// Toggles always-on-top through SetWindowPos without moving or resizing the window, then runs
    /// ApplyTheme so the pin takes its accent or secondary colour.
    /// </summary>
    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        _pinned = !_pinned;
        SetWindowPos(WindowNative.GetWindowHandle(this), _pinned ? HwndTopMost : HwndNoTopMost,
            0, 0, 0, 0, SwpNoMove | SwpNoSize);
        ApplyTheme();
    }

    /// <summary>
    /// Also brings the window back after a close has hidden it.
    /// </summary>
    public void ShowAndActivate()
    {
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Sets the flag before Close, so OnClosed lets the window close for real.
    /// </summary>
    public void CloseForExit()
    {
        _closingForExit = true;
        Close();
    }

    /// <summary>
    /// On a real exit it unhooks from the service and the theme, so neither keeps calling a closed
    /// window. Any other close is cancelled and the window only hides.
    /// </summary>
    private void OnClosed(object sender, WindowEventArgs args)
    {
        if (_closingForExit || App.IsExiting)
        {
            AppServices.Current.Telegram.Updated -= OnTelegramUpdated;
            MacTheme.Changed -= ApplyTheme;
            return;
        }
        // Closing a WinUI window exits the app, so hide instead and keep the process in the tray.
        args.Handled = true;
        AppWindow.Hide();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettingsWindow();

    /// <summary>
    /// Reads the licence once and sets _freeMode. A trial shows the days left and a Buy button, the
    /// free tier shows an Unlock button, and any other state hides the strip.
    /// </summary>
    private void ApplyTrialState()
    {
        var status = AppServices.Current.Licence.Status();
        _freeMode = status.IsFreeTier;
        if (status.Kind == Core.Licensing.LicenceStateKind.Trial && status.ExpiresAt is { } expires)
        {
            var days = Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays));
            TrialText.Text = $"Trial · {days} days left";
            TrialText.Foreground = new SolidColorBrush(MacTheme.Text);
            TrialButton.Content = "Buy";
            TrialStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        else if (_freeMode)
        {
            TrialText.Text = "Free version · text chat only";
            TrialText.Foreground = new SolidColorBrush(MacTheme.Secondary);
            TrialButton.Content = "Unlock";
            TrialStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        else TrialStrip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// True when the current licence allows this feature; otherwise surfaces the strip.
    private bool AllowPaid(string feature)
    {
        // When refused, the notice goes into the transcript and the strip shows for six seconds
        // before ApplyTrialState restores its normal state; a new refusal replaces the running
        // timer.
        if (!_freeMode) return true;
        AddLocalNotice($"Free version: {feature} needs a licence key. Menu → Licence Key… unlocks it.");
        TrialStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        TrialText.Text = "Free version · a licence key unlocks this";
        TrialButton.Content = "Unlock";
        _freeHintTimer?.Stop();
        _freeHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _freeHintTimer.Tick += (_, _) => { _freeHintTimer?.Stop(); ApplyTrialState(); };
        _freeHintTimer.Start();
        return false;
    }

    /// <summary>
    /// Outside the free tier this opens the store page in the browser, and if launching fails the
    /// address is shown as text instead.
    /// </summary>
    private async void BuyTrial_Click(object sender, RoutedEventArgs e)
    {
        // In the free tier the same button opens the in-app unlock dialog, not the store.
        if (_freeMode) { OpenLicenceWindow(); return; }
        try { await Launcher.LaunchUriAsync(new Uri("https://store.example/product/botpane")); }
        catch { SignInStatus.Text = "Open store.example/product/botpane to buy a licence."; }
    }

    private void OpenLicence_Click(object sender, RoutedEventArgs e) => OpenLicenceWindow();

    /// <summary>
    /// Keeps a single settings window, placed beside this one; closing it clears the reference.
    /// </summary>
    public void OpenSettingsWindow()
    {
        if (_settings is null)
        {
            _settings = new SettingsWindow();
            _settings.Closed += (_, _) => _settings = null;
        }
        _settings.PlaceBeside(this);
        _settings.Activate();
    }

    public void OpenLicenceWindow()
    {
        if (_licence is null)
        {
            _licence = new LicenceWindow();
            // After the licence window closes, the licence state is read again and the main window
            // is shown; if nobody is signed in, a new QR sign-in starts.
            _licence.Closed += (_, _) => { _licence = null; ApplyTrialState(); ShowAndActivate(); if (!_signedIn) StartQrSignIn(); };
        }
        _licence.PlaceBeside(this);
        _licence.Activate();
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => App.RequestExit();

    /// <summary>
    /// Compares the running version with the update feed. When a newer build exists and the user
    /// chooses Install, it downloads the installer, starts it with silent arguments and asks the
    /// app to exit. Any failure, including a version string that will not parse, ends in an error
    /// dialog.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var update = await AppServices.Current.Updates.CheckAsync(
                new Version(Core.VersionInfo.Display), AppServices.Current.Settings.UpdateFeedUrl);
            if (update is null) { await ShowUpdateDialog("BotPane", "BotPane is up to date."); return; }
            var dialog = new ContentDialog
            {
                Title = $"Version {update.DisplayVersion} is ready",
                Content = new TextBlock { Text = update.Notes ?? "A newer build is available.", TextWrapping = TextWrapping.Wrap, FontSize = 11.7 },
                PrimaryButtonText = "Install",
                CloseButtonText = "Later",
                XamlRoot = Content.XamlRoot,
                RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            var installer = await AppServices.Current.Updates.DownloadAsync(update,
                new Progress<double>(_ => { }));
            Process.Start(new ProcessStartInfo
            {
                FileName = installer, Arguments = "/SILENT /SP- /CLOSEAPPLICATIONS /NORESTART", UseShellExecute = true,
            });
            App.RequestExit();
        }
        catch (Exception ex) { await ShowUpdateDialog("Update check failed", ex.Message); }
    }

    /// <summary>
    /// A shared dialog with one Close button, themed to match the window.
    /// </summary>
    private async Task ShowUpdateDialog(string title, string message)
    {
        await new ContentDialog
        {
            Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 11.7 },
            CloseButtonText = "Close", XamlRoot = Content.XamlRoot,
            RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light,
        }.ShowAsync();
    }
}

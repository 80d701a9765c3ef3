/*
 * Shows the app's settings and saves each change as soon as it is made. Once the root element has
 * loaded, LoadAsync copies the stored AppSettings and the Telegram chat list into the controls.
 * Most change handlers then write one value back to AppServices.Current.Settings and call Save.
 * While loading fills the controls, a _loading flag makes those handlers return early. MacTheme
 * colors are reapplied on activation, on MacTheme.Changed, after loading and after every tab or
 * theme switch. Four tab buttons each show one panel and resize the window to that tab's height
 * inside the display work area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BotPane.Core;
using BotPane.Core.Interop;
using BotPane.Core.Models;
using BotPane.Core.Telegram;
using BotPane.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;

namespace BotPane;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Every tab and placement uses this fixed width.
    /// </summary>
    const int BaseWidth = 480;
    /// <summary>
    /// Height of the General tab, which is also the window's first height.
    /// </summary>
    const int BaseHeight = 360;

    /// <summary>
    /// True while LoadAsync assigns control values, so the Toggled and SelectionChanged handlers
    /// that check it do not save those assignments. It is briefly false while the chat list is
    /// being fetched.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Index of the visible tab, 0 to 3 in the order General, Agent, Reading, Appearance.
    /// ApplyTheme uses it to highlight the matching button.
    /// </summary>
    int _tab;
    /// <summary>
    /// Chats from the last successful load, kept in the same order as the BotCombo items so
    /// Bot_Changed can map SelectedIndex straight to a chat.
    /// </summary>
    readonly List<BotChat> _chats = new();

    static double Dpi => 1.0;

    public SettingsWindow()
    {
        InitializeComponent();
        Title = "Settings";
        ApplyTheme();
        Resize();
        Activated += (_, _) => ApplyTheme();
        Root.Loaded += async (_, _) => await LoadAsync();
        MacTheme.Changed += ApplyTheme;
        // Unsubscribing on close stops the static event from holding this window and calling
        // ApplyTheme on it after it has closed.
        Closed += (_, _) => MacTheme.Changed -= ApplyTheme;
    }

    /// <summary>
    /// Keeps a 48 px margin so the window fits small screens; a 1024x320 work area gives 480x272.
    /// </summary>
    void Resize()
    {
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Resize(new SizeInt32(Math.Min(BaseWidth, work.Width - 48), Math.Min(BaseHeight, work.Height - 48)));
    }

    /// <summary>
    /// Places this window 12 px to the right of the owner, or to its left when the right edge would
    /// overflow. For example, with a work area from 0 to 1920 and an owner at X 1500 that is 400
    /// wide, x becomes 1912, which overflows, so x = max(12, 1500 - 480 - 12) = 1008.
    /// </summary>
    public void PlaceBeside(Window owner)
    {
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        PointInt32 ownerPosition = owner.AppWindow.Position;
        SizeInt32 ownerSize = owner.AppWindow.Size;

        int x = ownerPosition.X + ownerSize.Width + 12;
        if (x + BaseWidth > work.X + work.Width)
        {
            x = Math.Max(work.X + 12, ownerPosition.X - BaseWidth - 12);
        }

        // The top aligns with the owner, clamped between a 12 px top margin and a 12 px bottom
        // margin.
        int y = Math.Max(work.Y + 12, ownerPosition.Y);
        y = Math.Min(y, work.Y + work.Height - BaseHeight - 12);

        // Applying Max again means the top margin wins when the work area is shorter than the
        // window plus both margins.
        AppWindow.MoveAndResize(new RectInt32(x, Math.Max(work.Y + 12, y), BaseWidth, BaseHeight));
    }

    /// <summary>
    /// Builds fresh brushes from the current MacTheme colors on every call. It highlights the tab
    /// button at _tab and the Light or Dark button that matches MacTheme.IsDark.
    /// </summary>
    void ApplyTheme()
    {
        Root.Background = new SolidColorBrush(MacTheme.Window);
        SolidColorBrush text = new(MacTheme.Text);
        SolidColorBrush secondary = new(MacTheme.Secondary);
        HeaderTitle.Foreground = text;
        HeaderSubtitle.Foreground = secondary;
        Footer.Foreground = secondary;
        ReadingNote.Foreground = secondary;
        foreach (Border card in new[] { BotCard, AccountCard, WindowCard, AppearanceCard, ReadingCard, AgentCard })
        {
            card.Background = new SolidColorBrush(MacTheme.Composer);
            card.BorderBrush = new SolidColorBrush(MacTheme.Border);
        }
        foreach (TextBlock label in new[] { BotHeader, AccountHeader, WindowHeader, AppearanceHeader, ReadingHeader, AgentHeader })
        {
            label.Foreground = secondary;
        }
        BotLabel.Foreground = text;
        AccountText.Foreground = text;
        Root.RequestedTheme = MacTheme.IsDark ? ElementTheme.Dark : ElementTheme.Light;

        SolidColorBrush selected = new(MacTheme.Bot);
        // The highlight fill is the accent color at alpha 0x33, roughly 20% opacity.
        SolidColorBrush selectedFill = new(Color.FromArgb(0x33, MacTheme.Bot.R, MacTheme.Bot.G, MacTheme.Bot.B));
        SolidColorBrush clear = new(Colors.Transparent);
        SolidColorBrush stroke = new(MacTheme.Border);

        Button[] tabs = { GeneralTab, AgentTab, ReadingTab, AppearanceTab };
        for (int i = 0; i < tabs.Length; i++)
        {
            tabs[i].Foreground = i == _tab ? selected : secondary;
            tabs[i].Background = i == _tab ? selectedFill : clear;
            tabs[i].BorderBrush = stroke;
        }

        LightMode.Foreground = !MacTheme.IsDark ? selected : secondary;
        LightMode.Background = !MacTheme.IsDark ? selectedFill : clear;
        LightMode.BorderBrush = stroke;
        DarkMode.Foreground = MacTheme.IsDark ? selected : secondary;
        DarkMode.Background = MacTheme.IsDark ? selectedFill : clear;
        DarkMode.BorderBrush = stroke;
        ModeLabel.Foreground = text;
        AccessLabel.Foreground = text;
        AccessNote.Foreground = secondary;
        AutoReadNote.Foreground = secondary;
        PauseAudioNote.Foreground = secondary;
        ThemeLabel.Foreground = text;
        StartupToggle.Foreground = text;

        SolidColorBrush onFill = new(MacTheme.Bot);
        // Lightens each accent channel by 18, capped at 255, so a channel of 250 becomes 255.
        SolidColorBrush onKnob = new(Color.FromArgb(255, (byte)Math.Min(255, MacTheme.Bot.R + 18), (byte)Math.Min(255, MacTheme.Bot.G + 18), (byte)Math.Min(255, MacTheme.Bot.B + 18)));
        // These resource overrides on the control make the toggle's on state use the accent color.
        StartupToggle.Resources["ToggleSwitchFillOn"] = onFill;
        StartupToggle.Resources["ToggleSwitchFillOnPointerOver"] = onKnob;
        StartupToggle.Resources["ToggleSwitchFillOnPressed"] = onKnob;
        StartupToggle.Resources["ToggleSwitchStrokeOn"] = onFill;
        StartupToggle.Resources["ToggleSwitchKnobFillOn"] = onKnob;

        AppWindowTitleBar bar = AppWindow.TitleBar;
        bar.BackgroundColor = MacTheme.Window;
        bar.ForegroundColor = MacTheme.Text;
        bar.ButtonBackgroundColor = MacTheme.Window;
        bar.ButtonForegroundColor = MacTheme.Text;
        bar.ButtonHoverBackgroundColor = MacTheme.ButtonSurface;
        bar.ButtonHoverForegroundColor = MacTheme.Text;
        bar.ButtonPressedBackgroundColor = MacTheme.Border;
        bar.ButtonPressedForegroundColor = MacTheme.Text;
        bar.ButtonInactiveBackgroundColor = MacTheme.Window;
        bar.ButtonInactiveForegroundColor = MacTheme.Secondary;
        bar.InactiveBackgroundColor = MacTheme.Window;
        bar.InactiveForegroundColor = MacTheme.Secondary;

        MacTheme.ApplyAccentResources();
    }

    async Task LoadAsync()
    {
        _loading = true;
        AppServices services = AppServices.Current;
        AppSettings settings = services.Settings;

        AccountText.Text = services.Telegram.IsSignedIn
            ? $"Signed in as {services.Telegram.DisplayName}"
            : "Not linked to Telegram";
        Footer.Text = $"BotPane {VersionInfo.Display}";

        ThemeCombo.Items.Clear();
        foreach (string name in Enum.GetNames<MacThemeSet>())
        {
            ThemeCombo.Items.Add(name);
        }
        // Selects the current set by its enum name, which is the same string Theme_Changed later
        // passes to MacTheme.Apply.
        ThemeCombo.SelectedItem = MacTheme.Set.ToString();
        _tab = 0;

        // Any stored level other than "none" or "read", including null, selects index 2.
        // Access_Changed has no _loading check and depends on its own equality test.
        AccessCombo.SelectedIndex = settings.AccessLevel switch
        {
            "none" => 0,
            "read" => 1,
            _ => 2,
        };
        AgentEndpointBox.Text = settings.AgentEndpoint;
        AgentModelBox.Text = settings.AgentModel;
        // Only the placeholder shows whether a key is saved; the key itself is never put into the
        // box.
        AgentKeyBox.PlaceholderText = AgentClient.LoadKey() is null ? "Paste an API key" : "A key is saved — type to replace it";

        StartupToggle.IsOn = settings.StartWithWindows;
        AutoReadToggle.IsOn = settings.AutoReadMessages;
        PauseAudioToggle.IsOn = settings.PauseOtherAudio;

        VoiceCombo.Items.Clear();
        foreach (string voice in ReadAloudService.Voices)
        {
            VoiceCombo.Items.Add(voice);
        }
        // The placeholder item keeps Items[0] valid on the next line, and Voice_Changed ignores
        // it.
        if (VoiceCombo.Items.Count == 0)
        {
            VoiceCombo.Items.Add("No voices installed");
        }
        // Falls back to the first item when the saved voice is not installed. That fallback is not
        // saved because _loading is still true.
        VoiceCombo.SelectedItem = VoiceCombo.Items.Contains(settings.ReadAloudVoice) ? settings.ReadAloudVoice : VoiceCombo.Items[0];

        if (services.Telegram.IsSignedIn)
        {
            try
            {
                // Awaiting resumes on the UI thread, so the combo can be filled below. The other
                // controls are filled by now, so the user's changes during the load are saved.
                _loading = false;
                // Task.Run keeps the fetch off the UI thread.
                IReadOnlyList<BotChat> chats = await Task.Run(() => services.Telegram.LoadChatsAsync());
                // The flag is turned back on before the combo is filled, so these SelectedIndex
                // assignments are not saved.
                _loading = true;
                _chats.Clear();
                _chats.AddRange(chats);
                BotCombo.Items.Clear();
                foreach (BotChat chat in _chats)
                {
                    // The unread count only changes the display text; selection is resolved by
                    // index, never by text.
                    BotCombo.Items.Add(chat.Unread > 0 ? $"{chat.Title}  ({chat.Unread})" : chat.Title);
                }
                // Restores the saved chat by Id. When it is missing the first chat is shown, but
                // that is not saved.
                int selected = _chats.FindIndex(chat => chat.Id == settings.SelectedChatId);
                if (selected >= 0)
                {
                    BotCombo.SelectedIndex = selected;
                }
                else if (_chats.Count > 0)
                {
                    BotCombo.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // The exception is dropped, and the combo shows a single message item instead.
                BotCombo.Items.Clear();
                BotCombo.Items.Add("Bots unavailable");
            }
        }
        else
        {
            BotCombo.Items.Clear();
            BotCombo.Items.Add("Not linked");
            BotCombo.SelectedIndex = 0;
            // Disabled so nothing can be selected while the app is not linked.
            BotCombo.IsEnabled = false;
        }

        _loading = false;
        // Reapplied because _tab was reset and the control contents changed during the load.
        ApplyTheme();
    }

    void GeneralTab_Click(object sender, RoutedEventArgs e) => ShowTab(0);
    void AgentTab_Click(object sender, RoutedEventArgs e) => ShowTab(1);
    void ReadingTab_Click(object sender, RoutedEventArgs e) => ShowTab(2);
    void AppearanceTab_Click(object sender, RoutedEventArgs e) => ShowTab(3);

    /// Shows one section at a time and resizes the window to fit it.
    void ShowTab(int index)
    {
        _tab = index;
        GeneralPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        AgentPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        ReadingPanel.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        AppearancePanel.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Per-tab heights in pixels. The default arm only matters for indexes outside 0 to 3.
        int height = index switch
        {
            0 => BaseHeight,
            1 => 480,
            2 => 400,
            3 => 380,
            _ => BaseHeight,
        };
        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        PointInt32 p = AppWindow.Position;
        // Keeps the current top unless the taller window would cross the bottom margin. With a
        // work area from 0 to 800, height 480 and Y 400, y = min(400, 308) = 308.
        int y = Math.Min(p.Y, work.Y + work.Height - height - 12);
        AppWindow.MoveAndResize(new RectInt32(p.X, Math.Max(work.Y + 12, y), BaseWidth, height));
        // Reapplied so the highlighted button follows the new _tab.
        ApplyTheme();
    }

    void Startup_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        AppServices.Current.Settings.StartWithWindows = StartupToggle.IsOn;
        AppServices.Current.Save();
        // The setting is saved before autostart is applied, so it persists even if Apply throws.
        AutostartService.Apply(StartupToggle.IsOn);
    }

    void AutoRead_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        AppServices.Current.Settings.AutoReadMessages = AutoReadToggle.IsOn;
        AppServices.Current.Save();
    }

    void Access_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only ComboBoxItems whose Tag holds a level string are handled.
        if (AccessCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string level)
        {
            return;
        }
        AppSettings settings = AppServices.Current.Settings;
        // Without a _loading guard, this check is what stops a save when the stored level is
        // selected again.
        if (settings.AccessLevel == level)
        {
            return;
        }
        settings.AccessLevel = level;
        AppServices.Current.Save();
        // Also pushes the level to WindowsAutomation, not only to the saved settings.
        WindowsAutomation.AccessLevel = level;
    }

    /// <summary>
    /// Endpoint and model are trimmed. A blank key box keeps any stored key, and the box is cleared
    /// after saving either way.
    /// </summary>
    void SaveAgent_Click(object sender, RoutedEventArgs e)
    {
        AppSettings settings = AppServices.Current.Settings;
        settings.AgentEndpoint = AgentEndpointBox.Text.Trim();
        settings.AgentModel = AgentModelBox.Text.Trim();
        AppServices.Current.Save();
        if (!string.IsNullOrWhiteSpace(AgentKeyBox.Password))
        {
            AgentClient.SaveKey(AgentKeyBox.Password);
        }
        AgentKeyBox.Password = string.Empty;
        AgentStatus.Text = "Agent settings saved.";
    }

    async void TestAgent_Click(object sender, RoutedEventArgs e)
    {
        AgentStatus.Text = "Testing…";
        try
        {
            // A saved key takes precedence. The unsaved typed key is used only when none is
            // stored, and an empty string is sent when there is neither.
            string? key = AgentClient.LoadKey();
            if (key is null && !string.IsNullOrWhiteSpace(AgentKeyBox.Password))
            {
                key = AgentKeyBox.Password;
            }
            string reply = await AgentClient.AskAsync(AgentEndpointBox.Text.Trim(), AgentModelBox.Text.Trim(), key ?? string.Empty, "Reply with the single word: ready");
            // The reply is cut to 80 characters for the status line.
            AgentStatus.Text = "Agent replied: " + (reply.Length > 80 ? reply[..80] : reply);
        }
        catch (Exception error)
        {
            // Any failure, whether from loading the key or from the request, is shown as its
            // message.
            AgentStatus.Text = error.Message;
        }
    }

    void RemoveAgent_Click(object sender, RoutedEventArgs e)
    {
        // Only the stored key is cleared; the endpoint and model stay as they are.
        AgentClient.ClearKey();
        AgentStatus.Text = "The saved key was removed.";
    }

    void PauseAudio_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        AppServices.Current.Settings.PauseOtherAudio = PauseAudioToggle.IsOn;
        AppServices.Current.Save();
    }

    void Voice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the placeholder entry added by LoadAsync.
        if (_loading || VoiceCombo.SelectedItem is not string voice || voice == "No voices installed")
        {
            return;
        }
        AppServices.Current.Settings.ReadAloudVoice = voice;
        AppServices.Current.Save();
    }

    void UseVoice_Click(object sender, RoutedEventArgs e)
    {
        string? voice = VoiceCombo.SelectedItem as string;
        ReadAloudService.Speak("This is how BotPane will read your bot's replies.", voice, interrupt: false);
    }

    void Mode_Click(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // The clicked button is identified by reference equality with DarkMode.
        bool dark = sender == DarkMode;
        AppServices.Current.Settings.Appearance = dark ? "Dark" : "Light";
        AppServices.Current.Save();
        // Keeps the current theme set and changes only the mode.
        MacTheme.Apply(MacTheme.Set.ToString(), dark ? "Dark" : "Light");
        ApplyTheme();
    }

    void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeCombo.SelectedItem is not string name)
        {
            return;
        }

        AppServices.Current.Settings.Theme = name;
        AppServices.Current.Save();
        // Keeps the current mode and changes only the set.
        MacTheme.Apply(name, MacTheme.IsDark ? "Dark" : "Light");
        ApplyTheme();
    }

    void Bot_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || BotCombo.SelectedIndex < 0 || BotCombo.SelectedIndex >= _chats.Count)
        {
            return;
        }

        // This index is valid because _chats and the combo items share the same order.
        BotChat chat = _chats[BotCombo.SelectedIndex];
        AppServices.Current.Settings.SelectedChatId = chat.Id;
        AppServices.Current.Settings.SelectedChatTitle = chat.Title;
        AppServices.Current.Save();
    }

    async void LogOut_Click(object sender, RoutedEventArgs e)
    {
        // Only the account text changes after sign-out; the bot combo keeps its items.
        await AppServices.Current.Telegram.SignOutAsync();
        AccountText.Text = "Not linked to Telegram";
        AppServices.Current.ShowNotice("BotPane", "Signed out of Telegram.");
    }
}

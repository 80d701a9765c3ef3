/*
 * Shows and manages this PC's licence. On open it loads the Device ID, any stored key and the
 * current status from the shared licence service. Each button then calls that service and passes
 * the returned state through Apply, which sets the status text, the pill colour and the message
 * line. Theme colours come from Services.MacTheme and are reapplied on activation and whenever
 * that theme raises Changed, and the handler is removed when the window closes. Errors from the
 * service are shown in the message line rather than thrown.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace BotPane;

/// <summary>
/// The Licence window: status, the Device ID and the activation key.
/// </summary>
public sealed partial class LicenceWindow : Window
{
    /// <summary>
    /// Preferred window size in pixels; Resize shrinks it on small work areas, while PlaceBeside
    /// always uses it unchanged.
    /// </summary>
    private const int BaseWidth = 480;
    private const int BaseHeight = 450;

    public LicenceWindow()
    {
        InitializeComponent();
        Title = "Licence";
        ApplyTheme();
        Reload();
        Resize();
        // Re-reads the theme each time the window is activated, so a theme change made while it
        // was inactive shows when it returns.
        Activated += (_, _) => ApplyTheme();
        Services.MacTheme.Changed += ApplyTheme;
        // Unsubscribes from the static Changed event on close so the shared event stops calling
        // into a closed window.
        Closed += (_, _) => Services.MacTheme.Changed -= ApplyTheme;
    }

    /// <summary>Place to the right of the owner when there is room, else to its left.</summary>
    public void PlaceBeside(Window owner)
    {
        // The work area comes from the display holding this window, or from the primary display as
        // fallback; the owner's display is not consulted.
        DisplayArea area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        PointInt32 ownerPosition = owner.AppWindow.Position;
        SizeInt32 ownerSize = owner.AppWindow.Size;
        // First try 12 pixels right of the owner: an owner at X 100 and width 800 gives x 912, and
        // in a work area from 0 to 1280, 912 + 480 = 1392 overflows.
        int x = ownerPosition.X + ownerSize.Width + 12;
        if (x + BaseWidth > area.WorkArea.X + area.WorkArea.Width)
        {
            // Fall back to 12 pixels left of the owner, but no further left than 12 pixels inside
            // the work area: 100 - 480 - 12 = -392, so x becomes 12 and the window may overlap the
            // owner.
            x = Math.Max(area.WorkArea.X + 12, ownerPosition.X - BaseWidth - 12);
        }
        // The top aligns with the owner's top but stays at least 12 pixels below the work area's
        // top.
        AppWindow.MoveAndResize(
            new RectInt32(x, Math.Max(area.WorkArea.Y + 12, ownerPosition.Y), BaseWidth, BaseHeight));
    }

    private void Resize()
    {
        DisplayArea area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        // Keeps a 48-pixel margin on small screens: a work area 400 pixels tall gives a height of
        // 352, while larger areas keep the base 480 by 450.
        AppWindow.Resize(new SizeInt32(
            Math.Min(BaseWidth, area.WorkArea.Width - 48),
            Math.Min(BaseHeight, area.WorkArea.Height - 48)));
    }

    private void ApplyTheme()
    {
        Root.RequestedTheme = Services.MacTheme.IsDark
            ? ElementTheme.Dark : ElementTheme.Light;
        Root.Background = new SolidColorBrush(Services.MacTheme.Window);
        SolidColorBrush text = new(Services.MacTheme.Text);
        SolidColorBrush sub = new(Services.MacTheme.Secondary);
        TitleText.Foreground = text;
        SubtitleText.Foreground = sub;
        StatusLabel.Foreground = text;
        KeyLabel.Foreground = sub;
        DeviceLabel.Foreground = sub;
        DeviceIdText.Foreground = text;
        HelpText.Foreground = sub;
        Footer.Foreground = sub;
        Message.Foreground = sub;
        Divider.Background = new SolidColorBrush(Services.MacTheme.Border);
        StatusCard.Background = new SolidColorBrush(Services.MacTheme.Composer);
        StatusCard.BorderBrush = new SolidColorBrush(Services.MacTheme.Border);
        KeyBox.Background = new SolidColorBrush(Services.MacTheme.Composer);
        KeyBox.BorderBrush = new SolidColorBrush(Services.MacTheme.Border);
        KeyBox.Foreground = text;
        ActivateButton.Background = new SolidColorBrush(Services.MacTheme.Bot);
        // The activate button's text stays black in both themes, drawn on the Bot colour.
        ActivateButton.Foreground = new SolidColorBrush(Colors.Black);
        // The title bar follows the same palette, including its hover, pressed and inactive button
        // states.
        AppWindowTitleBar bar = AppWindow.TitleBar;
        bar.BackgroundColor = Services.MacTheme.Window;
        bar.ForegroundColor = Services.MacTheme.Text;
        bar.ButtonBackgroundColor = Services.MacTheme.Window;
        bar.ButtonForegroundColor = Services.MacTheme.Text;
        bar.ButtonHoverBackgroundColor = Services.MacTheme.ButtonSurface;
        bar.ButtonHoverForegroundColor = Services.MacTheme.Text;
        bar.ButtonPressedBackgroundColor = Services.MacTheme.Border;
        bar.ButtonPressedForegroundColor = Services.MacTheme.Text;
        bar.ButtonInactiveBackgroundColor = Services.MacTheme.Window;
        bar.ButtonInactiveForegroundColor = Services.MacTheme.Secondary;
        bar.InactiveBackgroundColor = Services.MacTheme.Window;
        bar.InactiveForegroundColor = Services.MacTheme.Secondary;
        Services.MacTheme.ApplyAccentResources();
    }

    private void Reload()
    {
        try
        {
            // An exception from any step here skips the remaining fields and is shown in the
            // message line.
            DeviceIdText.Text = Services.AppServices.Current.Licence.DeviceId;
            string? saved = Services.AppServices.Current.Licence.StoredKey;
            // Only a stored key overwrites the box; with none, the box keeps whatever it already
            // held.
            if (saved != null)
            {
                KeyBox.Text = saved;
            }
            Apply(Services.AppServices.Current.Licence.Status());
        }
        catch (Exception ex)
        {
            Message.Text = ex.Message;
        }
    }

    private void Apply(Core.Licensing.LicenceState state)
    {
        StatusText.Text = state.Label;
        // Active and GracePeriod each have their own text colour with a dark-theme and a
        // light-theme variant; every other kind shares the third pair.
        StatusText.Foreground = state.Kind switch
        {
            Core.Licensing.LicenceStateKind.Active =>
                new SolidColorBrush(Services.MacTheme.IsDark
                    ? Windows.UI.Color.FromArgb(0xFF, 0x7F, 0xD7, 0xEA)
                    : Windows.UI.Color.FromArgb(0xFF, 0x02, 0x30, 0x47)),
            Core.Licensing.LicenceStateKind.GracePeriod =>
                new SolidColorBrush(Services.MacTheme.IsDark
                    ? Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xD5, 0x4A)
                    : Windows.UI.Color.FromArgb(0xFF, 0x7A, 0x52, 0x00)),
            _ => new SolidColorBrush(Services.MacTheme.IsDark
                    ? Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xA3, 0x4D)
                    : Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x45, 0x00)),
        };
        // The pill fill uses alpha 0x33 so the card behind shows through; unlike the text colour,
        // it does not vary with the theme.
        StatusPill.Background = new SolidColorBrush(state.Kind switch
        {
            Core.Licensing.LicenceStateKind.Active =>
                Windows.UI.Color.FromArgb(0x33, 0x21, 0x9E, 0xBC),
            Core.Licensing.LicenceStateKind.GracePeriod =>
                Windows.UI.Color.FromArgb(0x33, 0xFF, 0xB7, 0x03),
            _ => Windows.UI.Color.FromArgb(0x33, 0xFB, 0x85, 0x00),
        });
        // Error prefers the service's own message; kinds not listed here leave the message line
        // empty.
        Message.Text = state.Kind switch
        {
            Core.Licensing.LicenceStateKind.Active => "Activated on this PC.",
            Core.Licensing.LicenceStateKind.GracePeriod =>
                "The subscription has ended. Renew within the grace period.",
            Core.Licensing.LicenceStateKind.Expired =>
                "The subscription has ended. Renew to unlock BotPane.",
            Core.Licensing.LicenceStateKind.Revoked =>
                "This key was revoked. Contact support.",
            Core.Licensing.LicenceStateKind.Error =>
                state.Message ?? "This licence could not be verified.",
            _ => string.Empty,
        };
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are dropped before checking and sending, so an empty or all-space key
        // stops here without contacting the service.
        string key = KeyBox.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            Message.Text = "Enter your licence key first.";
            return;
        }
        // The button is disabled while activation is awaited so the key cannot be sent twice;
        // finally re-enables it even when activation throws.
        ActivateButton.IsEnabled = false;
        try
        {
            Apply(await Services.AppServices.Current.Licence.ActivateAsync(key));
        }
        catch (Exception ex)
        {
            Message.Text = ex.Message;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Asks the service to re-check and shows whatever state it returns; failures land in
            // the message line.
            Apply(await Services.AppServices.Current.Licence.RefreshAsync());
        }
        catch (Exception ex)
        {
            Message.Text = ex.Message;
        }
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Services.AppServices.Current.Licence.DeactivateAsync();
            // The box is cleared only after deactivation succeeds.
            KeyBox.Text = string.Empty;
            Apply(Services.AppServices.Current.Licence.Status());
            // Set after Apply because Apply overwrites the message line with the status text.
            Message.Text = "This PC was deactivated. The seat is free for another PC.";
        }
        catch (Exception ex)
        {
            Message.Text = ex.Message;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever the Device ID field currently shows.
        DataPackage package = new();
        package.SetText(DeviceIdText.Text);
        Clipboard.SetContent(package);
        Message.Text = "Device ID copied.";
    }
}

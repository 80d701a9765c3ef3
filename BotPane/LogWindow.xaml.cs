/*
 * Shows the tail of two log files from the app's logs directory in one text body, rebuilt when the
 * window opens and each time Refresh is pressed. The window sizes itself and applies the current
 * theme once, at construction, and does not follow later theme changes.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Text;
using Windows.Graphics;

namespace BotPane;

/// <summary>
/// The Log window: the last lines of the components' log files, refreshed on demand.
/// </summary>
public sealed partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();
        Title = "Log";
        SizeAndFill();
    }

    private void SizeAndFill()
    {
        DisplayArea area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        // The width is fixed at 760; the height is 600 or the work area's height less 80,
        // whichever is smaller, so a 620-pixel work area gives 540.
        AppWindow.Resize(new SizeInt32(
            760,
            Math.Min(600, area.WorkArea.Height - 80)));
        ApplyTheme();
        Refresh();
    }

    private void ApplyTheme()
    {
        bool dark = Services.MacTheme.IsDark;
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
            // The background is set only when the root content is a Grid.
            if (root is Grid host)
            {
                host.Background = new SolidColorBrush(Services.MacTheme.Window);
            }
        }
        TitleText.Foreground = new SolidColorBrush(Services.MacTheme.Text);
        Body.Foreground = new SolidColorBrush(Services.MacTheme.Text);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        string logs = Services.AppServices.Current.Paths.LogsDirectory;
        StringBuilder text = new();
        foreach (string name in new[] { "telegram.log", "signin.log" })
        {
            string file = System.IO.Path.Combine(logs, name);
            // Files that don't exist are skipped without a header.
            if (System.IO.File.Exists(file))
            {
                text.AppendLine($"== {name} ==");
                try
                {
                    // The whole file is read, and only its last 300 lines are kept.
                    string[] lines = System.IO.File.ReadAllLines(file);
                    foreach (string line in lines.TakeLast(300))
                    {
                        text.AppendLine(line);
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is written under that file's header instead of stopping the
                    // other file.
                    text.AppendLine(ex.Message);
                }
                text.AppendLine();
            }
        }
        // The text is empty only when neither file exists, since any existing file adds at least
        // its header.
        Body.Text = text.Length == 0 ? "No log entries yet." : text.ToString();
    }
}

using System.Diagnostics;
using System.Text;
using BotPane.Core.Interop;

namespace BotPane.Services;

/// <summary>
/// /win commands, gated by AccessLevel: "none" refuses everything, "read" may only look, "full" may
/// also act.
/// </summary>
public static class WindowsAutomation
{
    const string Commands = "Commands: /win windows (list open windows) · /win open <app, file or URL> · /win focus <part of a window title>";

    public static string AccessLevel { get; set; } = "none";

    public static string Execute(string command)
    {
        var parts = command.Trim().Split(' ', 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : string.Empty;
        var argument = parts.Length > 1 ? parts[1] : string.Empty;
        if (verb is not ("windows" or "open" or "focus"))
        {
            return Commands;
        }

        if (AccessLevel is not ("read" or "full"))
        {
            return "Windows control is off. Settings → Agent → Desktop access allows it.";
        }

        if (verb == "windows")
        {
            var titles = OpenWindows().Select(window => "• " + window.Title).ToList();
            return titles.Count == 0 ? "No open windows." : string.Join("\n", titles);
        }

        if (AccessLevel != "full")
        {
            return $"Read-only access cannot {verb}. Settings → Agent → Desktop access gives full control.";
        }

        if (argument.Length == 0)
        {
            return Commands;
        }

        if (verb == "open")
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = argument, UseShellExecute = true });
                return "Opened " + argument;
            }
            catch (Exception ex)
            {
                return $"Could not open {argument}: {ex.Message}";
            }
        }

        var match = OpenWindows().FirstOrDefault(window => window.Title.Contains(argument, StringComparison.CurrentCultureIgnoreCase));
        if (match.Handle == 0)
        {
            return $"No open window is titled \"{argument}\".";
        }

        if (User32.IsIconic(match.Handle))
        {
            User32.ShowWindow(match.Handle, User32.RestoreWindow);
        }

        return User32.SetForegroundWindow(match.Handle) ? "Brought to front: " + match.Title : "Windows did not let " + match.Title + " come to front.";
    }

    /// <summary>Visible top-level windows that have a title.</summary>
    static List<(nint Handle, string Title)> OpenWindows()
    {
        var windows = new List<(nint, string)>();
        User32.EnumWindows((window, _) =>
        {
            var length = User32.GetWindowTextLength(window);
            if (User32.IsWindowVisible(window) && length > 0)
            {
                var title = new StringBuilder(length + 1);
                User32.GetWindowText(window, title, title.Capacity);
                windows.Add((window, title.ToString()));
            }

            return true;
        }, 0);
        return windows;
    }
}

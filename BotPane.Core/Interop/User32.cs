using System.Runtime.InteropServices;
using System.Text;

namespace BotPane.Core.Interop;

/// <summary>
/// The user32 calls that the app's Windows control and tray icon use.
/// </summary>
public static class User32
{
    public const int ImageIcon = 1;
    public const uint LoadFromFile = 0x0010;
    public const uint DefaultSize = 0x0040;
    public const int RestoreWindow = 9;
    public static readonly nint ApplicationIcon = 32512;

    public delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint LoadImage(nint instance, string name, int type, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern nint LoadIcon(nint instance, nint name);
}

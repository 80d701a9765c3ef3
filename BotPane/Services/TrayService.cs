using BotPane.Core.Interop;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;

namespace BotPane.Services;

/// <summary>
/// The tray icon: a click or menu Open asks for the window, menu Exit for a real exit. Events are
/// raised on the thread that created the tray (the UI thread).
/// </summary>
public sealed class TrayService : IDisposable
{
    readonly TrayIconWithContextMenu _icon;
    readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();

    public TrayService()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        _icon = new TrayIconWithContextMenu("BotPane.Tray")
        {
            ToolTip = "BotPane",
            Icon = File.Exists(iconPath)
                ? User32.LoadImage(0, iconPath, User32.ImageIcon, 0, 0, User32.LoadFromFile | User32.DefaultSize)
                : User32.LoadIcon(0, User32.ApplicationIcon),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open", (_, _) => Raise(OpenRequested)),
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Exit", (_, _) => Raise(ExitRequested)),
                }
            }
        };
        _icon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)
            {
                Raise(OpenRequested);
            }
        };
        _icon.Create();
    }

    public event Action? OpenRequested;

    public event Action? ExitRequested;

    /// <summary>
    /// Shows the unread count in the icon's tooltip, only while Settings.ShowUnreadInTray is on.
    /// </summary>
    public void SetUnread(int count)
    {
        var show = count > 0 && AppServices.Current.Settings.ShowUnreadInTray;
        _icon.UpdateToolTip(show ? $"BotPane · {count} unread" : "BotPane");
    }

    public void ShowNotice(string title, string message) => _icon.ShowNotification(title, message);

    public void Dispose() => _icon.Dispose();

    void Raise(Action? handler) => _dispatcher.TryEnqueue(() => handler?.Invoke());
}

using System.Drawing;
using System.Windows.Forms;

namespace GalteTia.Desktop.App.Services;

/// <summary>
/// The tray icon that shows connection balloons; it stays in the tray until disposed on exit.
/// </summary>
public sealed class DesktopNotificationService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;

    public DesktopNotificationService()
    {
        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "GalteTia",
            Visible = true
        };
    }

    public void ShowConnectionStatus(string title, string message)
    {
        _notifyIcon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}

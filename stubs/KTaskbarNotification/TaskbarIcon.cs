// Stand-in for the maker's tray-icon library (assembly KTaskbarNotification), which is not here.
// The tray icon itself is H.NotifyIcon.Wpf's; this adds only the members that the program calls.
using H.NotifyIcon.Core;

namespace Telvilor.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info = NotificationIcon.Info
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            // The icon is created in its own Loaded handler, which may not have run yet.
            if (!IsCreated)
                ForceCreate(false);
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}

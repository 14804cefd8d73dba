using System.Windows;

namespace VPrinter.Viewer;

internal static class WindowActivation
{
    /// <summary>最小化を戻し、ウィンドウを最前面に出す。</summary>
    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        // Toggling Topmost raises the window even when Windows refuses to hand it the foreground.
        window.Topmost = true;
        window.Topmost = false;
        window.Activate();
    }
}

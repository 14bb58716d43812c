/*
 * Win32 imports that let the borderless update window be dragged by its title label.
 */
using System.Runtime.InteropServices;

namespace WelbeVex;

internal static class Native
{
    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Garretia.Client.Services
{
    /// <summary>
    /// Turns a window's native title bar dark or light through the Desktop Window Manager.
    /// </summary>
    public static class DwmDarkModeService
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static bool TryApplyDarkMode(Window window, bool enabled)
        {
            // Called from constructors, before the window is shown, so the handle is made here.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            int value = enabled ? 1 : 0;
            return DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) == 0;
        }
    }
}

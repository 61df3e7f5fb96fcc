using System;
using System.Runtime.InteropServices;

namespace CollabPrototype
{
    /// <summary>
    /// Windows title bar colouring through the Desktop Window Manager. Where that API is absent,
    /// as under Mono, the calls do nothing.
    /// </summary>
    public static class NativeWindowHelper
    {
        const int DWMWA_CAPTION_COLOR = 35;
        const uint DWMWA_COLOR_DEFAULT = 0xFFFFFFFF;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref uint value, int size);

        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        /// <summary>Puts the active window's title bar colour back to the system default.</summary>
        public static void RevertActiveWindowTopBar()
        {
            try
            {
                var hwnd = GetActiveWindow();
                if (hwnd == IntPtr.Zero) return;
                uint color = DWMWA_COLOR_DEFAULT;
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(uint));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}

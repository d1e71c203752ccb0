using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AddinRibbon
{
    public static class RibbonUtils
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Makes the owner window (given by its handle) the window's owner and centres the window on
        /// it; on a maximised owner, centres it on the work area of the screen.
        /// </summary>
        public static void CenterOnOwner(this Window Window, IntPtr Owner, bool Maximized)
        {
            new WindowInteropHelper(Window).Owner = Owner;
            Window.WindowStartupLocation = WindowStartupLocation.Manual;
            Rect area = SystemParameters.WorkArea;
            if (!Maximized && GetWindowRect(Owner, out RECT r))
            {
                area = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            Window.Left = area.Left + (area.Width - Window.Width) / 2;
            Window.Top = area.Top + (area.Height - Window.Height) / 2;
        }

        public static void CenterOnOwner(this Window Window, int Owner, bool Maximized)
        {
            CenterOnOwner(Window, (IntPtr)Owner, Maximized);
        }

        /// <summary>The operating system's word size, 64 or 32.</summary>
        public static int GetOSArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? 64 : 32;
        }
    }
}

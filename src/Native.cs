/*
 * Declares Win32 entry points and style constants so managed code can check a window handle, read
 * its client area, change its style bits and give it a new parent window.
 */
using System;
using System.Runtime.InteropServices;

namespace ValbeNia
{
    internal static class Native
    {
        public const int GWL_STYLE = -16;
        /// <summary>
        /// The unchecked cast is needed because 0x80000000 exceeds int.MaxValue, so it wraps to
        /// int.MinValue and matches the int that GetWindowLong returns.
        /// </summary>
        public const int WS_POPUP = unchecked((int)0x80000000);
        public const int WS_CHILD = 0x40000000;
        public const int WS_VISIBLE = 0x10000000;

        /// <summary>
        /// Sequential layout keeps the four ints in the order Win32 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        // Härtung gegen DLL-Nachladeangriffe: Suchpfad für DLLs festlegen
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string path);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr child, IntPtr parent);

        /// <summary>
        /// The explicit W entry point is needed because user32 exports GetWindowLong only with A or
        /// W suffixes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    }
}

/*
 * Declares the user32 entry points the engine uses for windows: enumerating them, reading their
 * rectangle, visibility, owning process and title, changing their text, style, position, show
 * state, parent and foreground state, sending messages, and installing low-level keyboard and
 * mouse hooks. Every declaration maps straight to the native export, except the public
 * GetWindowText, which wraps the private length and copy calls into one string result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanviLor.RdpFastPath
{
    /// <summary>
    /// The user32 calls of the engine. Off Windows they reach the stand-in in stubs/user32, which
    /// knows no windows.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the four ints in native order so GetWindowRect can fill the
        /// struct through its out parameter; Right and Bottom are edges, so the width is Right
        /// minus Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// EnumWindows calls this once per top-level window; returning false stops the enumeration
        /// early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        /// <summary>
        /// Unmanaged code keeps a pointer to the hook delegate, so the caller must keep the
        /// delegate alive for as long as the hook is installed.
        /// </summary>
        public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
        public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        /// <summary>
        /// Private, and reached only through the string wrapper below; the W entry points with
        /// Unicode marshalling keep titles in UTF-16.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

        public static string GetWindowText(IntPtr hwnd)
        {
            // The capacity is the length plus one for the terminating null: a five-character title
            // gives capacity 6, and the copy fills five characters. A length of 0 gives capacity 1
            // and an empty string.
            StringBuilder text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, text, text.Capacity);
            return text.ToString();
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowText(IntPtr hwnd, string text);

        /// <summary>
        /// The W entry point takes and returns a 32-bit int, so style bits are read and written as
        /// int.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hwnd, int command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Both overloads bind to the same export and differ only in the delegate type, so each
        /// hook kind marshals its own callback signature.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        public static extern IntPtr SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        public static extern IntPtr SetWindowsHookEx(int hookId, LowLevelMouseProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hook);

        /// <summary>
        /// Passes the event on to the next hook in the chain; a hook callback returns this result
        /// to leave the event unchanged.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
    }
}

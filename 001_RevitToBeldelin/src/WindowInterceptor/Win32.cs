/*
 * Declares the user32 and kernel32 entry points and message constants used to install window hooks
 * and to read and drive dialog controls. Two hook slots sit side by side, each with its own handle
 * and forwarding callback. Each callback passes every call to the handler stored in HookFired or
 * HookFired_print. When that handler is null, the callback chains straight to CallNextHookEx with
 * its own handle, so the hook does not stop the message by itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32
{
    /// <summary>The message a WH_CALLWNDPROCRET hook receives (user32).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CWPRETSTRUCT
    {
        /// <summary>
        /// Sequential layout maps the fields by position, so their order has to match the native
        /// structure; lResult holds the value the window procedure returned.
        /// </summary>
        public IntPtr lResult;
        public IntPtr lParam;
        public IntPtr wParam;
        public uint message;
        public IntPtr hwnd;
    }

    /// <summary>
    /// The user32 window-hook functions and constants that HookManager uses, and the two process-wide
    /// hooks (the dialog suppressor and the print-dialog filler): their handles and the static
    /// callbacks that hand each hook call to the HookManager method set in HookFired/HookFired_print.
    /// </summary>
    public static class Hooking
    {
        /// <summary>
        /// The signature shared by SetWindowsHookEx callbacks and the two handler slots; whatever
        /// it returns is what the hook hands back to the system.
        /// </summary>
        public delegate IntPtr HookHandlerDelegate(int nCode, IntPtr wParam, IntPtr lParam);

        public const int WH_CALLWNDPROCRET = 12;
        public const int GW_HWNDNEXT = 2;
        public const int GW_CHILD = 5;
        public const int WM_SETTEXT = 0x000C;
        public const int WM_SHOWWINDOW = 0x0018;
        public const int WM_INITDIALOG = 0x0110;
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// Zero until a hook is installed. Each callback chains with its own handle, so the two
        /// handles must stay paired with their callbacks.
        /// </summary>
        public static IntPtr hookId = IntPtr.Zero;
        public static IntPtr hookId_print = IntPtr.Zero;
        public static IntPtr HookId => hookId;
        public static IntPtr HookId_print => hookId_print;

        public static HookHandlerDelegate HookFired;
        public static HookHandlerDelegate HookFired_print;

        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) =>
            HookFired != null ? HookFired(nCode, wParam, lParam) : CallNextHookEx(hookId, nCode, wParam, lParam);

        public static IntPtr HookCallback_print(int nCode, IntPtr wParam, IntPtr lParam) =>
            HookFired_print != null ? HookFired_print(nCode, wParam, lParam) : CallNextHookEx(hookId_print, nCode, wParam, lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookHandlerDelegate lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern int GetWindow(IntPtr hWnd, int uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        /// <summary>
        /// This overload marshals lParam as a string, for messages such as WM_SETTEXT that carry
        /// text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}

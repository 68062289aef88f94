/*
 * Declares user32 entry points for walking top-level windows: EnumWindows calls the delegate per
 * window until it returns false; each handle can be checked for visibility, titled and mapped to
 * its process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

// user32 calls for the window watch.
static class Native
{
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}

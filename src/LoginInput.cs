/*
 * Asks the foreground window to switch to a given keyboard layout, but only when the session is
 * the active console session on its Default desktop and that window belongs to an msedge process
 * in the same session.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

static class LoginInput
{
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadKeyboardLayoutW(string layout, uint flags);
    [DllImport("user32.dll")] static extern bool PostMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    public static bool English(int session)
    {
        if (!Native.Active(session)) return false;
        var window = GetForegroundWindow();
        GetWindowThreadProcessId(window, out var process);
        // Any exception, such as the owning process having exited, returns false.
        try
        {
            using var owner = Process.GetProcessById((int)process);
            if (owner.SessionId != session || !owner.ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase)) return false;
            // The layout is loaded by its string identifier; a zero handle or a failed post
            // returns false, and posting does not wait for the window to act.
            var layout = LoadKeyboardLayoutW("00000409", 0);
            return layout != IntPtr.Zero && PostMessageW(window, 0x50, IntPtr.Zero, layout);
        }
        catch { return false; }
    }
}

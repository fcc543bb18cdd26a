using System;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// Thin wrappers over Win32 session, desktop and lock calls, plus config checks shared by the agent
/// and its command-line modes.
/// </summary>
static class Native
{
    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] static extern bool WTSQuerySessionInformationW(IntPtr server, int session, int info, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr buffer);
    [DllImport("user32.dll")] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetUserObjectInformationW(IntPtr handle, int index, StringBuilder value, int length, out int needed);
    [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll")] public static extern bool LockWorkStation();
    [DllImport("wtsapi32.dll")] public static extern bool WTSLogoffSession(IntPtr server, int session, bool wait);

    /// <summary>
    /// True only when the config holds a 64-character hex bootstrap hash and a 32-character hex
    /// salt; any other type, length or character fails.
    /// </summary>
    public static bool HasBootstrap(JsonElement cfg)
    {
        return cfg.TryGetProperty("bootstrapHash", out var h) && h.ValueKind == JsonValueKind.String &&
            h.GetString() is {Length: 64} hash && hash.All(char.IsAsciiHexDigit) &&
            cfg.TryGetProperty("bootstrapSalt", out var s) && s.ValueKind == JsonValueKind.String &&
            s.GetString() is {Length: 32} salt && salt.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Reports the session as usable only when it is the active console session, the session query
    /// reports zero in its first four bytes, and the input desktop is named Default.
    /// </summary>
    public static bool Active(int session)
    {
        if (WTSGetActiveConsoleSessionId() != session) return false;
        if (!WTSQuerySessionInformationW(IntPtr.Zero, session, 8, out var value, out var bytes)) return false;
        bool locked;
        // A buffer shorter than four bytes counts as not usable; the buffer is freed whichever way
        // the read goes.
        try { locked = bytes >= 4 && Marshal.ReadInt32(value) == 0; }
        finally { WTSFreeMemory(value); }
        // This flag comes from the zero check above; only that case goes on to the desktop check.
        if (!locked) return false;
        var desktop = OpenInputDesktop(0, false, 1);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new StringBuilder(256);
            // The buffer holds 256 UTF-16 characters, so the length passed is 512 bytes.
            return GetUserObjectInformationW(desktop, 2, name, 512, out _) && name.ToString() == "Default";
        }
        finally { CloseDesktop(desktop); }
    }
}

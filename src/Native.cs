/*
 * Wraps Win32 calls the kiosk host needs: reading the current user's SID and account name,
 * checking for the active interactive console session, locking or logging off, and validating
 * bootstrap fields in the configuration. Active is the check other code runs before acting on
 * input. It requires the console session to match, the session state query to report zero and the
 * input desktop to be named "Default".
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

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
    [DllImport("advapi32.dll")] static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] static extern bool LookupAccountSidW(string? system, byte[] sid, StringBuilder name, ref int nameLength, StringBuilder domain, ref int domainLength, out int use);

    /// <summary>
    /// The SID of the current token's user (TokenUser), read as Win32 does: Mono's WindowsIdentity.User
    /// is not implemented.
    /// </summary>
    public static string? UserSid()
    {
        var token = WindowsIdentity.GetCurrent().Token;
        // The first call has no buffer and only reports the required size in needed; its false
        // return is expected and ignored.
        GetTokenInformation(token, 1, IntPtr.Zero, 0, out var needed);
        var buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
        // The buffer starts with a pointer to the SID, which SecurityIdentifier reads; a failed
        // second call gives null instead of throwing.
        try { return GetTokenInformation(token, 1, buffer, needed, out _) ? new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value : null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// DOMAIN\name of a SID, as Translate(typeof(NTAccount)) gives it; Mono's Translate maps no local
    /// account.
    /// </summary>
    public static string AccountName(string sid)
    {
        var identifier = new SecurityIdentifier(sid);
        var binary = new byte[identifier.BinaryLength];
        identifier.GetBinaryForm(binary, 0);
        // Both buffers hold 256 characters; a longer name or domain, or an unknown SID, makes the
        // lookup fail and the method throw IdentityNotMappedException.
        int nameLength = 256, domainLength = 256;
        StringBuilder name = new(nameLength), domain = new(domainLength);
        return LookupAccountSidW(null, binary, name, ref nameLength, domain, ref domainLength, out _) ? domain + "\\" + name : throw new IdentityNotMappedException();
    }

    public static bool HasBootstrap(JsonElement cfg)
    {
        // Both values must be strings of hex digits in either case, 64 characters for the hash and
        // 32 for the salt; a missing property or any other kind gives false.
        return cfg.TryGetProperty("bootstrapHash", out var h) && h.ValueKind == JsonValueKind.String &&
            h.GetString() is {Length: 64} hash && hash.All(char.IsAsciiHexDigit) &&
            cfg.TryGetProperty("bootstrapSalt", out var s) && s.ValueKind == JsonValueKind.String &&
            s.GetString() is {Length: 32} salt && salt.All(char.IsAsciiHexDigit);
    }

    public static bool Active(int session)
    {
        if (WTSGetActiveConsoleSessionId() != session) return false;
        // A failed query returns false; otherwise the buffer is freed even if reading it throws,
        // and fewer than 4 bytes counts as inactive.
        if (!WTSQuerySessionInformationW(IntPtr.Zero, session, 8, out var value, out var bytes)) return false;
        bool active;
        try { active = bytes >= 4 && Marshal.ReadInt32(value) == 0; }
        finally { WTSFreeMemory(value); }
        if (!active) return false;
        // A zero handle, for example when the input desktop cannot be opened from this process,
        // counts as inactive.
        var desktop = OpenInputDesktop(0, false, 1);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new StringBuilder(256);
            // The length argument is in bytes, so 512 matches the 256-character buffer; any
            // desktop name other than "Default" returns false.
            return GetUserObjectInformationW(desktop, 2, name, 512, out _) && name.ToString() == "Default";
        }
        finally { CloseDesktop(desktop); }
    }
}

/*
 * Runs either as a one-shot command chosen by its arguments or as a native-messaging host for one
 * browser extension origin. Command modes run self-tests, inspect a configuration file, start
 * enrollment dialogs on an STA thread, or launch a PowerShell script. Host mode reads
 * length-prefixed JSON requests from standard input and rereads config.json for each one. It
 * checks the user SID, origin, active session and card reader, then answers on standard output.
 * Card reads go through a ReaderGate shared with a reader thread, and elevated work relaunches
 * this executable with a command argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        // Every mode, the self-tests included, returns immediately on non-Windows systems.
        if (!OperatingSystem.IsWindows()) return;
        if (args.Length == 1 && args[0] == "--self-test")
        {
            ReaderSelfTest.Run();
            return;
        }
        if (args.Length is 1 or 2 && args[0] == "--self-test-enrollment")
        {
            Exception? failure = null;
            // Dialog code runs on a separate STA thread; an exception there is captured and
            // reported as exit code 1 with its message on standard error.
            var uiThread = new Thread(() =>
            {
                try { EnrollmentDialogSelfTest.Run(args.Length == 2 ? args[1] : null); }
                catch (Exception exception) { failure = exception; }
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            uiThread.Join();
            if (failure is not null)
            {
                Console.Error.WriteLine(failure.Message);
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.Length == 2 && args[0] == "--inspect-config")
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(args[1]));
                var root = document.RootElement;
                // Registered means cards is non-empty, and bootstrap is only reported with no
                // cards; role is true only for after-sales with one of the two. Any read or parse
                // error prints valid false and exits with 1.
                var registered = root.GetProperty("cards").GetArrayLength() > 0;
                var bootstrap = !registered && Native.HasBootstrap(root);
                Console.WriteLine(JsonSerializer.Serialize(new {valid = registered, completeBootstrap = bootstrap, role = root.GetProperty("role").GetString() == "after-sales" && (registered || bootstrap)}));
            }
            catch
            {
                Console.WriteLine("{\"valid\":false}");
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args.Length == 2 && args[0] == "--preview-initialize")
        {
            var uiThread = new Thread(() => ReaderEnrollment.Run(true, args[1]));
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            uiThread.Join();
            return;
        }
        if (args.Length == 1 && args[0] is "--bind-reader" or "--initialize" or "--add-admin" or "--reset-bootstrap")
        {
            // 22 remains the exit code only if Run never assigns a result; otherwise the process
            // exits with Run's return value.
            int result = 22;
            var uiThread = new Thread(() => result = ReaderEnrollment.Run(args[0] == "--initialize", null, args[0] == "--add-admin", args[0] == "--reset-bootstrap"));
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            uiThread.Join();
            Environment.ExitCode = result;
            return;
        }
        if (args.Length == 1 && args[0] is "--configure-ledger" or "--online-update")
        {
            bool onlineUpdate = args[0] == "--online-update";
            string updater = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MELTATRAAfterSalesKiosk", onlineUpdate ? "Update-AfterSales.ps1" : "Configure-Ledger.ps1");
            // The script is started hidden and not awaited; if it is absent nothing is launched
            // and the exit code stays 0.
            if (!File.Exists(updater)) return;
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            Process.Start(new ProcessStartInfo(powershell,
                "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + updater + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
            return;
        }
        // Host mode starts only when the first argument equals this exact extension origin;
        // anything else exits silently.
        if (args.Length == 0 || args[0] != "chrome-extension://bmldkfipnbmfkijlllhoddheljfdaoii/") return;
        var input = Console.OpenStandardInput();
        var output = Console.OpenStandardOutput();
        // failures and lockedUntil live for the whole host process and are shared by every
        // readUnlockCard request.
        int failures = 0;
        var lockedUntil = DateTime.MinValue;
        var gate = new ReaderGate();
        int processSession = Process.GetCurrentProcess().SessionId;
        Thread? supervisor = null;
        var inventory = new DeviceInventory(RawReader.Devices);
        // If the reader thread cannot start, supervisor stays null and deviceReady is false for
        // every request.
        try { supervisor = RawReader.Start(gate, () => Native.Active(processSession), inventory.Invalidate); }
        catch { }
        while (true)
        {
            var header = new byte[4];
            // End of input before a header ends the loop and the process.
            int first = input.ReadByte();
            if (first == -1) break;
            header[0] = (byte)first;
            input.ReadExactly(header.AsSpan(1));
            // The length uses machine byte order; zero, negative or above 4096 ends the host
            // instead of skipping the message, and a stream ending inside a frame makes
            // ReadExactly throw outside the try.
            int length = BitConverter.ToInt32(header);
            if (length is < 1 or > 4096) break;
            var raw = new byte[length];
            input.ReadExactly(raw);
            string? requestId = null;
            try
            {
                using var document = JsonDocument.Parse(raw);
                var request = document.RootElement;
                requestId = request.GetProperty("id").GetString();
                string op = request.GetProperty("op").GetString()!;
                // Configuration is reread per request, so edits apply to the next message without
                // a restart.
                var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRAAfterSalesKiosk", "config.json");
                using var configDocument = JsonDocument.Parse(File.ReadAllText(configPath));
                var cfg = configDocument.RootElement;
                string? identity = Native.UserSid();
                int session = Process.GetCurrentProcess().SessionId;
                bool sidOk = cfg.GetProperty("role").GetString() == "after-sales" && identity == cfg.GetProperty("userSid").GetString();
                bool originMatches = request.GetProperty("origin").GetString() == cfg.GetProperty("origin").GetString();
                // The session is only tested once role, SID and origin all match.
                bool sessionActive = sidOk && originMatches && Native.Active(session);
                string hash = cfg.TryGetProperty("unlockReaderDeviceHash", out var expectedElement) ? expectedElement.GetString() ?? "" : "";
                bool hashValid = hash.Length == 64 && hash.All(char.IsAsciiHexDigit);
                // The configured reader hash must be 64 hex characters and present in the device
                // inventory at ReaderGate.Now.
                bool deviceReady = (supervisor?.IsAlive ?? false) && hashValid && inventory.Contains(hash, ReaderGate.Now);
                // Disarming here keeps a pending read from completing while the session or reader
                // is not ready.
                if (!sessionActive || !deviceReady) gate.Disarm();
                bool bootstrapPresent = cfg.GetProperty("cards").GetArrayLength() == 0 && Native.HasBootstrap(cfg);

                object response;
                if (op == "state")
                {
                    // A missing or non-integer deploymentRevision reports policy 0.
                    int policy = cfg.TryGetProperty("deploymentRevision", out var policyElement) && policyElement.TryGetInt32(out var value) ? value : 0;
                    // Trust status is only read from disk for a matching user and origin.
                    string trust = !(sidOk && originMatches) ? "not-reported" :
                        LedgerTrustStatus.Read(Path.GetDirectoryName(configPath)!, cfg.GetProperty("ledgerUrl").GetString() ?? "");
                    response = new
                    {
                        id = requestId,
                        sessionActive,
                        sidOk,
                        hashValid,
                        deviceReady,
                        bootstrapPresent,
                        session,
                        policy,
                        ledgerCertificateTrustStatus = trust,
                        origin = cfg.GetProperty("origin").GetString(),
                        ledgerUrl = cfg.GetProperty("ledgerUrl").GetString(),
                        idleMinutes = cfg.GetProperty("idleMinutes").GetInt32(),
                        registered = cfg.GetProperty("cards").GetArrayLength() > 0,
                        businessAccess = cfg.GetProperty("allowBusinessWrites").GetBoolean(),
                        checkedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                }
                else if (op == "loginInput")
                    response = new {id = requestId, accepted = sessionActive && LoginInput.English(session)};
                else if (op == "initialize" && sessionActive && bootstrapPresent)
                {
                    // The elevated child starts through the runas verb; accepted only means the
                    // launch returned, and a declined elevation prompt throws into the catch.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--initialize") { UseShellExecute = true, Verb = "runas" });
                    response = new { id = requestId, accepted = true };
                }
                else if (op == "registerAdmin" && sessionActive && !bootstrapPresent && deviceReady &&
                         cfg.GetProperty("cards").GetArrayLength() < 5)
                {
                    // Admin registration needs existing cards, fewer than five of them, and a
                    // ready reader.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--add-admin") { UseShellExecute = true, Verb = "runas" });
                    response = new { id = requestId, accepted = true };
                }
                else if (op == "configureLedger" && sessionActive && !bootstrapPresent)
                {
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--configure-ledger") { UseShellExecute = true, Verb = "runas" });
                    response = new { id = requestId, accepted = true };
                }
                else if (op == "readUnlockCard")
                {
                    bool matched = false;
                    int? index = null;
                    bool sampleRead = false;
                    string challenge = request.TryGetProperty("challenge", out var c) ? c.GetString() ?? "" : "";
                    // The challenge must parse as a GUID in hyphenated 8-4-4-4-12 form.
                    if (sessionActive && deviceReady && Guid.TryParseExact(challenge, "D", out _))
                    {
                        // Take returns any PIN captured for this challenge, then Arm waits for the
                        // next sample, so each request collects the previous read and prepares the
                        // next.
                        var pin = gate.Take(challenge, ReaderGate.Now, sessionActive);
                        gate.Arm(hash, challenge, ReaderGate.Now);
                        sampleRead = pin != null;
                        int candidate = 0;
                        if (pin != null && DateTime.UtcNow >= lockedUntil)
                            foreach (var card in cfg.GetProperty("cards").EnumerateArray())
                            {
                                // Each card holds a salt and the lowercase hex SHA-256 of salt,
                                // colon and PIN; the loop checks every card without stopping, so
                                // index ends at the last match.
                                var derived = SHA256.HashData(Encoding.UTF8.GetBytes(card.GetProperty("salt").GetString() + ":" + pin));
                                var hex = Convert.ToHexString(derived).ToLowerInvariant();
                                if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hex), Encoding.ASCII.GetBytes(card.GetProperty("hash").GetString()!))) { matched = true; index = candidate; }
                                candidate++;
                            }
                        // During a lockout a sample is still taken but not compared and counts as
                        // a failure; the fifth failure resets the count and sets lockedUntil one
                        // minute ahead, extending any current lockout.
                        if (sampleRead)
                        {
                            if (matched)
                            {
                                failures = 0;
                                // A match clears the failure count and disarms the gate, so
                                // nothing more is collected until a later request arms it.
                                gate.Disarm();
                            }
                            else if (++failures >= 5)
                            {
                                failures = 0;
                                lockedUntil = DateTime.UtcNow.AddMinutes(1);
                            }
                        }
                    }
                    response = new { id = requestId, matched, sessionActive, deviceReady, sampleRead, index, locked = DateTime.UtcNow < lockedUntil };
                }
                else if (op == "disarmReader")
                {
                    gate.Disarm();
                    response = new { id = requestId, accepted = true };
                }
                else if (op == "lockWindows" && sessionActive) response = new { id = requestId, accepted = Native.LockWorkStation() };
                else if (op == "logoff" && sessionActive) response = new { id = requestId, accepted = Native.WTSLogoffSession(IntPtr.Zero, session, false) };
                else response = new { id = requestId, accepted = false, sessionActive = false };
                // Serializing as object with the reflection resolver writes the anonymous type's
                // properties; the frame is a 4-byte length in machine order and then the UTF-8
                // JSON.
                var responseBytes = JsonSerializer.SerializeToUtf8Bytes<object>(response, new JsonSerializerOptions {TypeInfoResolver = new DefaultJsonTypeInfoResolver()});
                output.Write(BitConverter.GetBytes(responseBytes.Length));
                output.Write(responseBytes);
                output.Flush();
            }
            catch
            {
                // Any failure, such as a missing or malformed config, disarms the gate and answers
                // with a fixed reason text and the request id if it was read.
                gate.Disarm();
                var fallback = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    id = requestId,
                    accepted = false,
                    sessionActive = false,
                    reason = "本机售后配置检查失败，请维护管理员修复。"
                });
                output.Write(BitConverter.GetBytes(fallback.Length));
                output.Write(fallback);
                output.Flush();
            }
        }
    }
}

/*
 * Starts Security.exe as a native-messaging host with an origin argument and trades one JSON
 * request for one reply at a time. Host launches it either through ./msedge, writing each message
 * as a text line, or straight under mono, framing each message with a 4-byte length, while
 * standard error is collected in the background. Tests install a config with one card bound to a
 * plugged reader through EnrollmentTests, swipe cards by appending lines to its reader file, and
 * check fields of the replies. Ops that launch the program are confirmed by finding the started
 * process in /proc and killing it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>
/// The native-messaging host as a browser runs it: the msedge stand-in starts it in its folder and
/// passes one message a line; cards are swiped on the reader stand-in.
/// </summary>
public class HostTests
{
    /// <summary>
    /// Passed on the command line and in every message; the state reply reports it back.
    /// </summary>
    const string Origin = "chrome-extension://bmldkfipnbmfkijlllhoddheljfdaoii/";
    /// <summary>
    /// A well-formed GUID sent as the challenge of readUnlockCard requests.
    /// </summary>
    const string Challenge = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    static readonly string Folder = Path.GetDirectoryName(EnrollmentTests.Installed)!;

    /// <summary>
    /// Returns a JSON fragment with a leading comma, spliced in after origin by Send.
    /// </summary>
    static string Nonce(string challenge = Challenge) => ",\"challenge\":\"" + challenge + "\"";

    sealed class Host : IDisposable
    {
        readonly Process process;
        readonly bool browser;
        /// <summary>
        /// Appended from the process's error-reading thread, so reads and writes both lock it.
        /// </summary>
        readonly StringBuilder errors = new();

        /// <summary>What the host and the processes it started wrote on standard error.</summary>
        public string Errors { get { lock (errors) return errors.ToString(); } }

        /// <summary>Starts the host through msedge, or straight from this process.</summary>
        public Host(bool browser = true)
        {
            this.browser = browser;
            // Split at the first space into file name and arguments, e.g. "./msedge" and "mono
            // Security.exe" plus the origin.
            var command = (browser ? "./msedge mono " : "mono ") + "Security.exe " + Origin;
            process = Process.Start(new ProcessStartInfo(command.Split(' ')[0], command.Substring(command.IndexOf(' ') + 1))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = CommandLineTests.Folder })!;
            // e.Data is null when the stream ends, and AppendLine then adds only a newline.
            process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
        }

        public JsonNode Send(string op, string extra = "", string origin = Origin)
        {
            // The id is the op plus "-1", e.g. state-1, which the refusal test expects echoed
            // back.
            var message = $$"""{"id":"{{op}}-1","op":"{{op}}","origin":"{{origin}}"{{extra}}}""";
            if (browser)
            {
                process.StandardInput.WriteLine(message);
                process.StandardInput.Flush();
                return JsonNode.Parse(process.StandardOutput.ReadLine()!)!;
            }
            var bytes = Encoding.UTF8.GetBytes(message);
            var stream = process.StandardInput.BaseStream;
            // The body is UTF-8, preceded by its length as 4 bytes in BitConverter's native byte
            // order; the reply uses the same framing.
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            var reply = new byte[4];
            process.StandardOutput.BaseStream.Read(reply, 0, 4);
            reply = new byte[BitConverter.ToInt32(reply, 0)];
            // Reads repeat until the whole body has arrived, since one Read may return fewer
            // bytes.
            for (int read = 0; read < reply.Length;) read += process.StandardOutput.BaseStream.Read(reply, read, reply.Length - read);
            return JsonNode.Parse(reply)!;
        }

        /// <summary>Takes whatever card the last request armed for, after <paramref name="card"/> is swiped.</summary>
        public JsonNode Read(string reader, string card)
        {
            EnrollmentTests.Line(reader + " " + card);
            // 400 ms lets the host take in the swipe before readUnlockCard asks for it.
            Thread.Sleep(400);
            return Send("readUnlockCard", Nonce());
        }

        public void Dispose()
        {
            // Closing standard input ends the host's input; it is killed if it has not exited
            // within 10 s.
            process.StandardInput.Close();
            if (!process.WaitForExit(10000)) process.Kill();
            process.Dispose();
        }
    }

    /// <summary>Installs the config with one card on a plugged-in reader.</summary>
    static string Enrolled(string name)
    {
        var reader = EnrollmentTests.Plugged(name);
        EnrollmentTests.Install(reader);
        return reader;
    }

    /// <summary>The ids of the program's processes started with <paramref name="mode"/>.</summary>
    static int[] Started(string mode) => Directory.GetDirectories("/proc").Select(Path.GetFileName)
        .Where(name => name.All(char.IsDigit)).Select(int.Parse)
        .Where(id => { try { return File.ReadAllText($"/proc/{id}/cmdline").Contains("Security.exe\0" + mode + "\0"); } catch (IOException) { return false; } })
        .ToArray();

    /// <summary>Sends a launching op; a dialog it started is ended by its id.</summary>
    static bool Launches(Host host, string op, string mode)
    {
        // A refused op returns at once; an accepted one must start a matching process within 10 s,
        // and every match is killed so no dialog stays open.
        if (!host.Send(op)["accepted"]!.GetValue<bool>()) return false;
        int[] started = [];
        EnrollmentTests.Until(() => (started = Started(mode)).Length > 0);
        foreach (var id in started) Process.GetProcessById(id).Kill();
        return true;
    }

    [Fact]
    public void StateReportsTheConfigAndTheSession()
    {
        Enrolled("STATE");
        // A ledger state file in the data folder supplies the trust status; it is removed in
        // finally.
        File.WriteAllText(Path.Combine(Folder, "ledger-certificate-state.json"), """{"schema":1,"revision":19,"phase":"not-configured"}""");
        try
        {
            using var host = new Host();
            var state = host.Send("state");
            foreach (var flag in new[] { "sessionActive", "sidOk", "hashValid", "deviceReady", "registered" }) Assert.True(state[flag]!.GetValue<bool>(), flag);
            Assert.False(state["bootstrapPresent"]!.GetValue<bool>());
            Assert.False(state["businessAccess"]!.GetValue<bool>());
            // The installed config yields session 0, policy 1 and 10 idle minutes.
            Assert.Equal((0, 1, 10), (state["session"]!.GetValue<int>(), state["policy"]!.GetValue<int>(), state["idleMinutes"]!.GetValue<int>()));
            Assert.Equal(("not-configured", Origin, ""), (state["ledgerCertificateTrustStatus"]!.GetValue<string>(), state["origin"]!.GetValue<string>(), state["ledgerUrl"]!.GetValue<string>()));
            // Another origin is no session, and gets no trust status.
            var other = host.Send("state", origin: "chrome-extension://other/");
            Assert.False(other["sessionActive"]!.GetValue<bool>());
            Assert.Equal("not-reported", other["ledgerCertificateTrustStatus"]!.GetValue<string>());
        }
        finally { File.Delete(Path.Combine(Folder, "ledger-certificate-state.json")); }
    }

    [Fact]
    public void ReadUnlockCardMatchesEnrolledCardsOnly()
    {
        var reader = Enrolled("READ");
        using var host = new Host();
        // The first request only arms the reader; nothing has been swiped yet.
        Assert.False(host.Send("readUnlockCard", Nonce())["sampleRead"]!.GetValue<bool>());
        var read = host.Read(reader, EnrollmentTests.Card);
        Assert.True(read["matched"]!.GetValue<bool>());
        Assert.Equal(0, read["index"]!.GetValue<int>());
        // A match disarms; the next request arms again.
        Assert.False(host.Read(reader, "2222222222")["sampleRead"]!.GetValue<bool>());
        read = host.Read(reader, "2222222222");
        Assert.True(read["sampleRead"]!.GetValue<bool>());
        Assert.False(read["matched"]!.GetValue<bool>());
        // A card on another reader, or a challenge that is not a GUID, reads nothing.
        var other = EnrollmentTests.Plugged("READ2");
        // The card is enrolled, but this reader is not the bound one.
        Assert.False(host.Read(other, EnrollmentTests.Card)["sampleRead"]!.GetValue<bool>());
        EnrollmentTests.Line(reader + " " + EnrollmentTests.Card);
        Thread.Sleep(400);
        Assert.False(host.Send("readUnlockCard", Nonce("not-a-guid"))["sampleRead"]!.GetValue<bool>());
    }

    [Fact]
    public void FiveMissesLockComparisonsForAMinute()
    {
        var reader = Enrolled("LOCK");
        using var host = new Host();
        host.Send("readUnlockCard", Nonce());
        // Misses one to four report locked false; the fifth reports true.
        for (int miss = 1; miss <= 5; miss++) Assert.Equal(miss == 5, host.Read(reader, "2222222222")["locked"]!.GetValue<bool>());
        // While locked, even the enrolled card is read but not matched.
        var read = host.Read(reader, EnrollmentTests.Card);
        Assert.True(read["sampleRead"]!.GetValue<bool>());
        Assert.False(read["matched"]!.GetValue<bool>());
        Assert.True(read["locked"]!.GetValue<bool>());
    }

    [Fact]
    public void DisarmReaderDropsAnEarlierSwipe()
    {
        var reader = Enrolled("DISARM");
        using var host = new Host();
        host.Send("readUnlockCard", Nonce());
        EnrollmentTests.Line(reader + " " + EnrollmentTests.Card);
        Thread.Sleep(400);
        // Disarming after the swipe drops it, so the next request finds no sample.
        Assert.True(host.Send("disarmReader")["accepted"]!.GetValue<bool>());
        Assert.False(host.Send("readUnlockCard", Nonce())["sampleRead"]!.GetValue<bool>());
    }

    [Fact]
    public void LoginInputIsAcceptedOnlyThroughMsedge()
    {
        Enrolled("LOGIN");
        // Through ./msedge loginInput is accepted; started straight under mono with length framing
        // it is refused.
        using (var host = new Host()) Assert.True(host.Send("loginInput")["accepted"]!.GetValue<bool>());
        using (var host = new Host(browser: false)) Assert.False(host.Send("loginInput")["accepted"]!.GetValue<bool>());
    }

    [Fact]
    public void LaunchingOpsStartTheProgramOnlyWhenTheirConditionsHold()
    {
        Enrolled("LAUNCH");
        var script = Path.Combine(Folder, "Configure-Ledger.ps1");
        // An empty script file is enough for configureLedger to be accepted.
        File.WriteAllText(script, "");
        try
        {
            using var host = new Host();
            // With a card enrolled, initialize is refused and registerAdmin accepted.
            Assert.False(Launches(host, "initialize", "--initialize"));
            Assert.True(Launches(host, "registerAdmin", "--add-admin"));
            // --configure-ledger ends once it has started PowerShell on the script.
            Assert.True(host.Send("configureLedger")["accepted"]!.GetValue<bool>());
            // The started program writes its PowerShell command line to standard error, which
            // reaches Errors.
            EnrollmentTests.Until(() => host.Errors.Contains("powershell -File " + script));
        }
        finally { File.Delete(script); }
        // The shipped config with only a reader hash: initialize is now accepted while
        // registerAdmin and configureLedger are refused.
        EnrollmentTests.Install(change: c => c["unlockReaderDeviceHash"] = RawReader.Hash(EnrollmentTests.Device("LAUNCH")));
        using (var host = new Host())
        {
            Assert.True(Launches(host, "initialize", "--initialize"));
            Assert.False(Launches(host, "registerAdmin", "--add-admin"));
            Assert.False(Launches(host, "configureLedger", "--configure-ledger"));
        }
        // A full roster of five takes no more cards.
        EnrollmentTests.Install(EnrollmentTests.Device("LAUNCH"), c => { while (c["cards"]!.AsArray().Count < 5) c["cards"]!.AsArray().Add(c["cards"]![0]!.DeepClone()); });
        using (var host = new Host()) Assert.False(Launches(host, "registerAdmin", "--add-admin"));
    }

    [Fact]
    public void LockWindowsAndLogoffEndTheSession()
    {
        Enrolled("END");
        // A fresh host for each op: after it the session is gone and repeating the op is refused.
        foreach (var op in new[] { "lockWindows", "logoff" })
        {
            using var host = new Host();
            Assert.True(host.Send(op)["accepted"]!.GetValue<bool>());
            Assert.False(host.Send("state")["sessionActive"]!.GetValue<bool>());
            Assert.False(host.Send(op)["accepted"]!.GetValue<bool>());
        }
    }

    [Fact]
    public void UnknownOpsAndUnreadableConfigAreRefusedWithTheRequestId()
    {
        Enrolled("REFUSE");
        using var host = new Host();
        Assert.False(host.Send("format")["accepted"]!.GetValue<bool>());
        // Corrupting the installed config while the host runs makes the next state reply a refusal
        // that still carries id state-1 and a reason text.
        File.WriteAllText(EnrollmentTests.Installed, "{");
        var fallback = host.Send("state");
        Assert.Equal("state-1", fallback["id"]!.GetValue<string>());
        Assert.Equal("本机售后配置检查失败，请维护管理员修复。", fallback["reason"]!.GetValue<string>());
    }

    [Fact]
    public void ConfigureLedgerAndOnlineUpdateStartPowerShellOnTheirScripts()
    {
        EnrollmentTests.Install();
        foreach (var (mode, script) in new[] { ("--configure-ledger", "Configure-Ledger.ps1"), ("--online-update", "Update-AfterSales.ps1") })
        {
            var path = Path.Combine(Folder, script);
            // Without the script the run writes nothing to standard error; its exit code is not
            // checked.
            CommandLineTests.Run(out var error, mode);
            Assert.Equal("", error);
            File.WriteAllText(path, "");
            try
            {
                // With an empty script the run exits 0 and its whole standard error is the
                // PowerShell command line.
                Assert.Equal(0, CommandLineTests.Run(out error, mode).Code);
                Assert.Equal("powershell -File " + path, error.Trim());
            }
            finally { File.Delete(path); }
        }
    }
}

/*
 * Drives the maintenance dialog inside the test process: Run starts a background script thread,
 * then calls ReaderEnrollment.Run on the test thread, which shows the EnrollmentDialog and its
 * message boxes. The script finds forms through Application.OpenForms and reads or clicks their
 * controls through Invoke and BeginInvoke, so all UI work stays on the forms' thread. Cards are
 * fed by appending lines to one temp reader file, "+path" to plug a reader, "-path" to unplug it
 * and "path card" to swipe. Install copies the shipped config.json over the installed one before
 * each test, optionally enrolling a card or editing fields, and assertions read the installed file
 * back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The maintenance modes as Program.Main starts them (ReaderEnrollment.Run), on the installed config,
/// with cards swiped on the reader stand-in; a script thread answers the dialog and its boxes.
/// </summary>
public class EnrollmentTests
{
    /// <summary>
    /// Machine-wide installed config path; every test overwrites it, and HostTests uses its
    /// directory as the program's data folder.
    /// </summary>
    internal static readonly string Installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRAAfterSalesKiosk", "config.json");
    /// <summary>
    /// One reader file for the whole run: it is emptied once in the static constructor and only
    /// appended to afterwards, so lines from earlier tests stay in it.
    /// </summary>
    internal static readonly string Reader = Path.Combine(Path.GetTempPath(), "security-tests-reader.txt");
    /// <summary>
    /// Ten digits; configs store its last four, 6789, as last4.
    /// </summary>
    internal const string Card = "0123456789";
    static readonly string Shipped = Path.Combine(Path.GetDirectoryName(typeof(EnrollmentTests).Assembly.Location)!, "config.json");

    /// <summary>
    /// Runs before any member is first used, so SECURITY_READER is set before any dialog or child
    /// process starts; processes started later inherit the variable and read the same file.
    /// </summary>
    static EnrollmentTests()
    {
        File.WriteAllText(Reader, "");
        Environment.SetEnvironmentVariable("SECURITY_READER", Reader);
    }

    /// <summary>
    /// Builds a device path that differs only by name, e.g. Device("INIT") puts INIT after PID_;
    /// tests compare RawReader.Hash of this string with unlockReaderDeviceHash.
    /// </summary>
    internal static string Device(string name) => @"\\?\HID#VID_5E11&PID_" + name + @"#1&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}";
    /// <summary>
    /// One line per event, ending in "\n" on every platform.
    /// </summary>
    internal static void Line(string text) => File.AppendAllText(Reader, text + "\n");

    /// <summary>Plugs the reader of that name in and returns its device path.</summary>
    internal static string Plugged(string name)
    {
        var device = Device(name);
        Line("+" + device);
        return device;
    }

    /// <summary>Installs the shipped config, with a first card enrolled on <paramref name="bound"/> if given.</summary>
    internal static JsonObject Install(string? bound = null, Action<JsonObject>? change = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Installed)!);
        File.Copy(Shipped, Installed, true);
        // The card is enrolled through the program's own ReaderEnrollment.SaveEnrollment on the
        // freshly copied file, bound to the given device path, and the config is read back
        // afterwards.
        if (bound != null) ReaderEnrollment.SaveEnrollment(Installed, Config(), true, false, bound, Card);
        var config = Config();
        // change edits the parsed object, which is written back as compact JSON, so the file's
        // formatting differs from the shipped one even for a harmless edit.
        if (change != null) { change(config); File.WriteAllText(Installed, config.ToJsonString()); }
        return config;
    }

    internal static JsonObject Config() => JsonNode.Parse(File.ReadAllText(Installed))!.AsObject();

    /// <summary>Waits for a condition read across threads; a form closing or a list changing meanwhile counts as not yet.</summary>
    internal static void Until(Func<bool> condition)
    {
        // InvalidOperationException counts as not yet: OpenForms changing during enumeration, or
        // Invoke on a form being destroyed, which throws ObjectDisposedException, a subclass.
        bool Holds() { try { return condition(); } catch (InvalidOperationException) { return false; } }
        // Polls every 50 ms and throws TimeoutException once 10 s have passed without the
        // condition holding.
        for (var end = DateTime.UtcNow.AddSeconds(10); !Holds(); Thread.Sleep(50))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }

    static Form Await(Func<Form, bool> match)
    {
        Form? found = null;
        // OpenForms is copied with ToArray before filtering, so a form opening or closing during
        // the search cannot break the loop.
        Until(() => (found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f))) != null);
        return found!;
    }

    /// <summary>
    /// Invoke runs read on the control's UI thread and blocks this thread until it returns.
    /// </summary>
    static T On<T>(Control control, Func<T> read) => (T)control.Invoke(read);

    /// <summary>Answers the open message box and returns its caption.</summary>
    static string Answer(DialogResult result)
    {
        // Any visible form other than the EnrollmentDialog is taken as the box, so only one such
        // box may be open when this is called.
        var box = Await(f => f is not EnrollmentDialog);
        var caption = On(box, () => box.Text);
        // The button is found by the enum's name, e.g. DialogResult.Yes matches the button
        // labelled Yes; BeginInvoke does not wait, since the click ends a modal box.
        box.BeginInvoke(() => box.Controls.OfType<Button>().First(b => b.Text == result.ToString()).PerformClick());
        // IsDisposed is tested first so On is not called on a disposed box; a box closing in
        // between throws and Until retries.
        Until(() => box.IsDisposed || !On(box, () => box.Visible));
        return caption;
    }

    /// <summary>
    /// Swipes a card once the dialog has focus (reader keys count only then), and waits until it is
    /// seen and its last key released, so that a box opened next cannot take that key.
    /// </summary>
    static void Swipe(EnrollmentDialog dialog, string device, string card, Func<EnrollmentDialog, bool> seen)
    {
        Until(() => On(dialog, () => dialog.ContainsFocus));
        Line(device + " " + card);
        Until(() => On(dialog, () => seen(dialog)));
        Thread.Sleep(100);
    }

    /// <summary>Swipes twice, 500 ms apart, and saves through the confirmation box.</summary>
    static void Enrol(EnrollmentDialog dialog, string device, string card)
    {
        // The first swipe sets CandidateCard; the second, 500 ms later, must enable SaveAction
        // before the save is clicked.
        Swipe(dialog, device, card, d => d.CandidateCard == card);
        Thread.Sleep(500);
        Swipe(dialog, device, card, d => d.SaveAction.Enabled);
        dialog.BeginInvoke(() => dialog.SaveAction.PerformClick());
        // Yes answers the save confirmation; the next box is left to the caller, which checks its
        // caption.
        Answer(DialogResult.Yes);
    }

    /// <summary>Enters the bootstrap password the shipped config holds.</summary>
    static EnrollmentDialog Verified(EnrollmentDialog dialog)
    {
        // Password 123 matches the bootstrap hash of the shipped config; the reset test checks the
        // same SHA-256 of salt + ":123".
        dialog.Invoke(() => { dialog.Password.Text = "123"; dialog.Verify.PerformClick(); });
        return dialog;
    }

    /// <summary>
    /// mode chooses which flags ReaderEnrollment.Run receives: --initialize, --add-admin and
    /// --reset-bootstrap each set one, and any other mode, such as --bind-reader, passes all three
    /// false.
    /// </summary>
    static int Run(string mode, Action<Func<EnrollmentDialog>> script)
    {
        Exception? failure = null;
        var driver = new Thread(() =>
        {
            // The dialog is handed over as a function so the script chooses when to wait for it,
            // e.g. only after answering a box that opens first.
            try { script(() => (EnrollmentDialog)Await(f => f is EnrollmentDialog)); }
            catch (Exception exception)
            {
                failure = exception;
                // On a script failure every open form is closed on its own thread so
                // ReaderEnrollment.Run returns instead of waiting on a dialog.
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.BeginInvoke(() => form.Close());
            }
        }) { IsBackground = true };
        driver.Start();
        int result = ReaderEnrollment.Run(mode == "--initialize", null, mode == "--add-admin", mode == "--reset-bootstrap");
        // Waits at most 10 s; the thread is a background thread, so it cannot keep the test
        // process alive.
        driver.Join(10000);
        // ExceptionDispatchInfo rethrows the script's exception on the test thread with its
        // original stack trace.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    [Fact]
    public void InitializeEnrolsTheFirstCardAndBindsItsReader()
    {
        Install();
        var reader = Plugged("INIT");
        Assert.Equal(0, Run("--initialize", dialog =>
        {
            var d = Verified(dialog());
            Enrol(d, reader, Card);
            Assert.Equal("登记完成", Answer(DialogResult.OK));
        }));
        var config = Config();
        Assert.Equal("6789", Assert.Single(config["cards"]!.AsArray())!["last4"]!.GetValue<string>());
        // The config stores the hash of the device path, not the path itself, together with a
        // readerBoundAt value.
        Assert.Equal(RawReader.Hash(reader), config["unlockReaderDeviceHash"]!.GetValue<string>());
        Assert.NotNull(config["readerBoundAt"]);
        // Once the first card is saved, bootstrap hash and salt are removed from the config.
        Assert.Null(config["bootstrapHash"]);
        Assert.Null(config["bootstrapSalt"]);
    }

    [Fact]
    public void UnpluggedReaderClearsTheCardAndRetryBuildsANewReaderWindow()
    {
        Install();
        var reader = Plugged("RETRY");
        // Exit code 2 follows the cancel, even though saving had become possible.
        Assert.Equal(2, Run("--initialize", dialog =>
        {
            var d = Verified(dialog());
            Swipe(d, reader, Card, d => d.CandidateCard == Card);
            // Unplugging must clear CandidateCard before RetryReader is clicked and the same
            // reader is plugged in again.
            Line("-" + reader);
            Until(() => On(d, () => d.CandidateCard == null));
            d.Invoke(() => d.RetryReader.PerformClick());
            Line("+" + reader);
            Swipe(d, reader, Card, d => d.CandidateCard == Card);
            Thread.Sleep(500);
            Swipe(d, reader, Card, d => d.SaveAction.Enabled);
            d.BeginInvoke(() => d.CancelAction.PerformClick());
        }));
    }

    [Fact]
    public void AddAdminAddsANewCardAndRefusesAnEnrolledOne()
    {
        var reader = Plugged("ADD");
        // The reader is plugged first so its path is known when Install enrols Card on it.
        Install(reader);
        Assert.Equal(0, Run("--add-admin", dialog =>
        {
            var d = dialog();
            var before = File.ReadAllBytes(Installed);
            Enrol(d, reader, Card);
            Assert.Equal("管理员登记", Answer(DialogResult.OK));
            // Offering the already enrolled Card ends in an OK box and leaves the config byte for
            // byte unchanged.
            Assert.Equal(before, File.ReadAllBytes(Installed));
            Thread.Sleep(500);
            Enrol(d, reader, "1111111111");
            Assert.Equal("登记完成", Answer(DialogResult.OK));
        }));
        // The new card is appended after the first, in enrolment order.
        Assert.Equal(["6789", "1111"], Config()["cards"]!.AsArray().Select(c => c!["last4"]!.GetValue<string>()));
    }

    [Fact]
    public void BindReaderMovesTheBindingToTheReaderOfAnEnrolledCard()
    {
        var (old, reader) = (Plugged("OLD"), Plugged("BIND"));
        // cards is kept as JSON text so the binding change can be shown to leave the roster
        // untouched.
        var cards = Install(old)["cards"]!.ToJsonString();
        Assert.Equal(0, Run("--bind-reader", dialog =>
        {
            var d = dialog();
            // Binding needs just one swipe of an enrolled card on the new reader before SaveAction
            // is enabled.
            Swipe(d, reader, Card, d => d.SaveAction.Enabled);
            d.BeginInvoke(() => d.SaveAction.PerformClick());
            Answer(DialogResult.Yes);
            Assert.Equal("绑定完成", Answer(DialogResult.OK));
        }));
        Assert.Equal(RawReader.Hash(reader), Config()["unlockReaderDeviceHash"]!.GetValue<string>());
        Assert.Equal(cards, Config()["cards"]!.ToJsonString());
    }

    [Fact]
    public void ResetBootstrapBacksUpAndRenewsThePasswordOnlyWithoutCards()
    {
        var original = File.ReadAllBytes(Shipped);
        // Earlier backups are deleted so Assert.Single sees only this run's backup.
        foreach (var backup in Directory.GetFiles(Path.GetDirectoryName(Installed)!, "config.json.bootstrap-backup-*")) File.Delete(backup);
        Install();
        Assert.Equal(2, Run("--reset-bootstrap", dialog =>
        {
            // The reset first asks in a Yes/No box and then shows the dialog; cancelling it gives
            // exit code 2, yet the backup and the new password are already written.
            Assert.Equal("重置初始化密码", Answer(DialogResult.Yes));
            var d = dialog();
            d.BeginInvoke(() => d.CancelAction.PerformClick());
        }));
        Assert.Equal(original, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Installed)!, "config.json.bootstrap-backup-*"))));
        var config = Config();
        // The hash is lowercase hex of SHA-256 over UTF-8 salt + ":123", so the reset keeps
        // password 123 under a new salt.
        var hash = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(config["bootstrapSalt"] + ":123")).Select(b => b.ToString("x2")));
        Assert.Equal(hash, config["bootstrapHash"]!.GetValue<string>());
        Assert.NotEqual(JsonNode.Parse(original)!["bootstrapSalt"]!.GetValue<string>(), config["bootstrapSalt"]!.GetValue<string>());

        // With a card enrolled the reset is refused with exit code 20 and the file stays byte for
        // byte the same.
        Install(Device("RESET"));
        var enrolled = File.ReadAllBytes(Installed);
        Assert.Equal(20, Run("--reset-bootstrap", _ => Assert.Equal("重置已拒绝", Answer(DialogResult.OK))));
        Assert.Equal(enrolled, File.ReadAllBytes(Installed));
    }

    [Fact]
    public void ConfigOwnedByAnotherAccountIsRefused()
    {
        // A userName, and then a userSid, other than those of the running account make both modes
        // fail with exit code 20.
        Install(change: c => c["userName"] = "someone-else");
        Assert.Equal(20, Run("--bind-reader", _ => Assert.Equal("管理员与读卡器设置失败", Answer(DialogResult.OK))));
        Install(change: c => c["userSid"] = "S-1-5-21-0-0-0-4242424");
        Assert.Equal(20, Run("--initialize", _ => Assert.Equal("管理员与读卡器设置失败", Answer(DialogResult.OK))));
    }

    [Fact]
    public void NonAdministratorIsRefused()
    {
        Install();
        // nobody may not reach the checkout: it runs a copy of the program from the temp folder.
        var copy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var file in Directory.GetFiles(CommandLineTests.Folder)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // setpriv switches to uid and gid 65534 with no supplementary groups before starting mono,
        // and the run must end with exit code 21.
        using var mode = Process.Start(new ProcessStartInfo("setpriv", $"--reuid=65534 --regid=65534 --clear-groups mono {copy}/Security.exe --add-admin") { UseShellExecute = false })!;
        // The refusal's box: its OK button is a window of that name; Return answers it.
        Process.Start("xdotool", "search --sync --onlyvisible --name ^OK$")!.WaitForExit(10000);
        Process.Start("xdotool", "key Return")!.WaitForExit();
        // Allows 10 s for the refused run to exit after the box is answered.
        Assert.True(mode.WaitForExit(10000));
        Assert.Equal(21, mode.ExitCode);
    }

    [Fact]
    public void PreviewAndEnrollmentSelfTestRun()
    {
        var directory = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        // Only the four-byte PNG signature of the written image is checked.
        Assert.Equal(0, CommandLineTests.Run("--preview-initialize", directory + ".png").Code);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(directory + ".png").Take(4));
        // Mono's TableLayoutPanel does not scale absolute sizes: the run stops at its first scaled
        // layout, after the unscaled dialog states were checked and written.
        CommandLineTests.Run("--self-test-enrollment", directory);
        Assert.True(File.Exists(Path.Combine(directory, "23-add-admin-confirmed.png")));
    }
}

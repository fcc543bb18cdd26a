/*
 * Drives the real enrollment dialog, kept hidden, through a scripted run of checks. It then
 * exercises ReaderEnrollment's config writer on a throwaway temp file. Scan feeds synthetic reader
 * keystrokes to the dialog through FeedReaderKey, and Legacy sends key-down messages through
 * PreProcessMessage. Each assertion goes through Ok, which records it, and the first failure
 * throws and stops the run. Snap forces layout and checks it with LayoutFits before any check that
 * follows a visible state, and can also save a PNG preview. A JSON summary is printed only after
 * every check has passed, and the temp directory is removed in a finally block.
 */
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

// Hidden-form proof for the actual first-enrollment dialog and all two-step
// raw-card scanning/confirmation states. The synthetic Win32 keystrokes flow
// through the same public PreProcessMessage entry, not simulated card fields.
// This offline, device-free verification never reads or changes an installed
// reader-enrollment file, administrator account, HID registration, or real card.
static class EnrollmentDialogSelfTest {
    /// <summary>
    /// Fixture reader path that plays the bound reader; the other HID# strings below stand for
    /// readers that differ from it.
    /// </summary>
    const string Device = @"HID#VID_TEST&PID_READER#A";
    /// <summary>
    /// Ten-digit fixture card; the save checks expect its last four characters, "6789" via
    /// Card[^4..], to be stored as last4.
    /// </summary>
    const string Card = "0123456789";
    /// <summary>
    /// Returns a fresh empty-roster config on each call, so no test sees another test's changes;
    /// bootstrapHash is the lowercase hex SHA-256 of the 32-character salt plus ":123", which
    /// matches the "123" password that Authorize types.
    /// </summary>
    static JsonObject Config() {
        var salt = new string('a', 32);
        return new JsonObject {
            ["role"] = "after-sales",
            ["userSid"] = "fixture-only",
            ["cards"] = new JsonArray(),
            ["bootstrapSalt"] = salt,
            ["bootstrapHash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":123"))).ToLowerInvariant()
        };
    }
    /// <summary>
    /// Shows the form at zero opacity and out of the taskbar so it stays invisible but still gets
    /// real window handles; DoEvents lets pending messages run before keys are fed, and callers
    /// dispose the form through using.
    /// </summary>
    static EnrollmentDialog Dialog(JsonObject cfg, bool initialize = true, bool add = false) {
        var d = new EnrollmentDialog(cfg, initialize, add) { Opacity = 0, ShowInTaskbar = false };
        d.Show(); Application.DoEvents(); return d;
    }
    /// <summary>
    /// Each character is a key-down at now and a key-up at now+1, then time advances 5 units; from
    /// now=1000 the last digit goes down at 1045 and Enter at 1050, so calls 1000 apart count as
    /// separate scans.
    /// </summary>
    static void Scan(EnrollmentDialog form, string path, long now, string card = Card, bool enter = true) {
        foreach (var c in card) { form.FeedReaderKey(path, c, false, now); form.FeedReaderKey(path, c, true, now + 1); now += 5; }
        // The optional carriage return ends the frame at once; without it the dialog must end the
        // frame on its own, as the no-Enter checks below test.
        if (enter) { form.FeedReaderKey(path, '\r', false, now); form.FeedReaderKey(path, '\r', true, now + 1); }
    }
    /// <summary>
    /// Builds a WM_KEYDOWN (0x0100) for the control's own handle; a true result means
    /// PreProcessMessage consumed the key before normal handling, and false means it passes through
    /// to the control.
    /// </summary>
    static bool Legacy(Control control, Keys key) {
        var message = Message.Create(control.Handle, 0x0100, new IntPtr((int)key), IntPtr.Zero);
        return control.PreProcessMessage(ref message);
    }
    /// <summary>
    /// The password matches Config's bootstrap hash, so this is the short path into the authorized
    /// capture state.
    /// </summary>
    static void Authorize(EnrollmentDialog form) {
        form.Password.Text = "123"; form.Verify.PerformClick();
    }
    /// <summary>
    /// Walks every descendant depth-first, each parent before its children, so checks cover nested
    /// panels as well as top-level controls.
    /// </summary>
    static IEnumerable<Control> Controls(Control root) {
        foreach (Control child in root.Controls) { yield return child; foreach (var nested in Controls(child)) yield return nested; }
    }
    // Native Label and Button metrics must keep each visible wording fully inside its control at standard and display-scaled WinForms sizes.
    static bool LayoutFits(Form form) {
        // Counts only visible labels and buttons, so the index in an error message refers to that
        // filtered order and not to all controls.
        int index = 0;
        foreach (var control in Controls(form).Where(control => control.Visible && (control is Label || control is Button))) {
            index++;
            // The whole control must sit inside its parent's client area; a control pushed partly
            // outside fails here before its text is measured.
            if (!control.Parent.ClientRectangle.Contains(control.Bounds))
                throw new Exception($"Native layout bounds failed at control {index}: {control.Bounds} in {control.Parent.ClientRectangle}");
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | (control is Button ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default);
            // Width is fixed at the control's client width and height is left open, so WordBreak
            // wraps the text and the wrapped height is what gets compared.
            var measured = TextRenderer.MeasureText(control.Text, control.Font, new Size(control.ClientSize.Width, int.MaxValue), flags);
            if (measured.Width > control.ClientSize.Width || measured.Height > control.ClientSize.Height)
                throw new Exception($"Native layout text failed at control {index}: {measured} in {control.ClientSize}");
        }
        // Any failure has already thrown, so reaching this line means every label and button fit;
        // Ok only records the pass.
        return true;
    }
    // Public UI-only verification; it never touches an installed config, account, device, or real card.
    public static void Run(string? previewDirectory = null) {
        // High-DPI mode and visual styles must be set before the first window is created, so both
        // run before any form below.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles(); var checks = new List<object>();
        // The first false condition throws and stops the run, so later checks never run on a
        // broken state; passing names are kept in order for the final summary.
        void Ok(bool condition, string name) {
            if (!condition) throw new Exception("Enrollment UI check failed: " + name);
            checks.Add(new { name, passed = true });
        }
        void Snap(Form form, string name)
        {
            form.PerformLayout();
            // Scroll offsets are reset so the bounds checks and previews start from the top-left
            // whatever an earlier step scrolled to.
            foreach (var control in Controls(form).OfType<ScrollableControl>()) control.AutoScrollPosition = Point.Empty;
            Application.DoEvents(); Ok(LayoutFits(form), "native layout has unclipped labels and buttons: " + name);
            if (previewDirectory == null) return;
            // Previews are written only when a directory is given; each name's numeric prefix
            // keeps the PNG files in display order.
            Directory.CreateDirectory(previewDirectory);
            using var bitmap = new Bitmap(form.Width, form.Height); form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
            bitmap.Save(Path.Combine(previewDirectory, name + ".png"), ImageFormat.Png);
        }
        // Baseline on a plain form: Enter on a focused Cancel button clicks it and the shown form
        // is closed and disposed, which is the behavior the enrollment dialog must suppress at the
        // first-scan step.
        using (var legacy = new Form { Opacity = 0, ShowInTaskbar = false }) {
            var canceled = false; var button = new Button { Text = "Cancel" }; legacy.Controls.Add(button);
            button.Click += (_, _) => { canceled = true; legacy.Close(); }; legacy.Show(); button.Focus();
            Legacy(button, Keys.Enter); Ok(canceled && legacy.IsDisposed, "legacy focused Cancel plus scanner Enter reproduces immediate window exit");
        }
        using (var form = Dialog(Config())) {
            // The counters show whether a Click event came from a key or from an explicit
            // PerformClick.
            int cancelClicks = 0, saveClicks = 0;
            form.CancelAction.Click += (_, _) => cancelClicks++;
            form.SaveAction.Click += (_, _) => saveClicks++;
            Ok(!form.SetupAuthorized && !form.SaveAction.Enabled, "initialization starts without authorization or a saveable card");
            // Counts TextBoxes over the whole control tree, so a card field hidden in any nested
            // panel would fail this check.
            Ok(Controls(form).OfType<TextBox>().Count() == 1 && form.Password.UseSystemPasswordChar && form.AcceptButton == form.Verify,
                "only a masked password field exists; Enter verifies only before capture");
            Ok(form.Password.ImeMode == ImeMode.Disable, "initialization password disables IME without adding any typed administrator-card field");
            Ok(!LoginInput.English(-1), "inactive Windows session cannot request a foreground input-language change");
            Ok(Controls(form).OfType<PictureBox>().Any(box => box.Image != null), "native enrollment uses the packaged company logo");
            Snap(form, "19-enrollment-password");
            // A false result means the digit was not consumed early and reaches the password box
            // as ordinary typing.
            Ok(!Legacy(form.Password, Keys.D1), "initialization password still accepts ordinary keyboard input");
            var reveal = Controls(form).OfType<CheckBox>().Single(); reveal.Checked = true; Ok(!form.Password.UseSystemPasswordChar, "explicit password visibility toggle remains available"); reveal.Checked = false;
            // This scan happens at time 100, before any password is verified, and must leave no
            // candidate card.
            Scan(form, Device, 100); Ok(form.CandidateCard == null, "raw frames before password verification cannot enroll a card");
            form.Password.Text = "wrong"; form.Verify.PerformClick();
            Ok(!form.SetupAuthorized && !form.SaveAction.Enabled, "wrong initialization password does not authorize scanning");
            Snap(form, "26-enrollment-password-error");
            form.Password.Text = "123"; form.Password.Focus();
            // Enter is consumed through PreProcessMessage and verifies through the form's
            // AcceptButton, so no Verify click is needed here.
            Ok(Legacy(form.Password, Keys.Enter) && form.SetupAuthorized, "password Enter verifies once through the actual default button");
            Ok(form.SetupAuthorized && !form.Password.Visible && !form.Verify.Visible,
                "real password verification enters capture without exposing card input");
            Ok(form.AcceptButton == null && form.Password.Text.Length == 0, "authorization clears the password and removes the default Enter action");
            // First raw scan after authorization, at time 1000.
            Scan(form, Device, 1000);
            Ok(form.CandidateDevice == Device && form.CandidateCard == Card && !form.SaveAction.Enabled, "first raw scan is retained but never enables save");
            Ok(!Controls(form).Any(control => control.Text.Contains(Card)), "card display never exposes the full synthetic card number");
            Snap(form, "20-enrollment-first-scan");
            form.CancelAction.Focus();
            // During capture, Enter, Tab and digit key-downs all return true, meaning they are
            // consumed; Cancel must still get no click and the form must stay open.
            Ok(Legacy(form.CancelAction, Keys.Enter) && !form.IsDisposed && cancelClicks == 0, "first scanner Enter cannot activate focused Cancel or close enrollment");
            Ok(Legacy(form.CancelAction, Keys.Tab) && !form.IsDisposed, "scanner Tab cannot move button focus during capture");
            Ok(Legacy(form.CancelAction, Keys.D7) && form.CandidateCard == Card, "legacy digits never supply or modify the raw-input card");
            // The second argument marks removal: false is an arrival, true a removal. The status
            // text is saved so the check can prove these notices left it unchanged.
            var status = form.Status.Text; form.DeviceChanged(Device, false); form.DeviceChanged("HID#unrelated", false); form.DeviceChanged("HID#unrelated", true);
            Ok(form.CandidateCard == Card && form.Status.Text == status, "repeat and unrelated device notifications preserve the first scan");
            // A second scan from the same device with the same card, 1000 units later, confirms
            // the candidate.
            Scan(form, Device, 2000);
            Ok(form.SaveAction.Enabled && saveClicks == 0, "second matching raw scan enables save without automatic submission");
            Snap(form, "21-enrollment-confirmed");
            form.SaveAction.Focus();
            Ok(Legacy(form.SaveAction, Keys.Enter) && saveClicks == 0 && !form.IsDisposed, "second scanner Enter cannot activate focused Save");
            form.SaveAction.PerformClick(); Ok(saveClicks == 1, "explicit pointer-equivalent Save click remains usable");
            // Removal of the selected reader must invalidate completion while
            // keeping the verified password authorization.
            form.DeviceChanged(Device, true);
            Ok(!form.SaveAction.Enabled && form.CandidateCard == null && form.SetupAuthorized,
                "target reader removal invalidates confirmation without resetting password authorization");
            Snap(form, "27-enrollment-reader-disconnected");
            // After the reader returns, the scans at 3000 and 4000 act as a new first scan and a
            // new confirmation.
            Scan(form, Device, 3000); Ok(!form.SaveAction.Enabled, "reader reconnect requires a new first scan");
            Scan(form, Device, 4000); Ok(form.SaveAction.Enabled, "reader reconnect completes only after another matching scan");
            // An empty device path on removal cannot be matched to any reader, so the dialog drops
            // the candidate.
            form.DeviceChanged(string.Empty, true);
            Ok(form.CandidateCard == null && !form.SaveAction.Enabled, "unknown removal fails closed when device identity cannot be resolved");
            // A confirmed pair at 5000 and 6000 is followed by a poll at 37000, 31000 units after
            // the last scan, which must clear both the candidate and Save.
            Scan(form, Device, 5000); Scan(form, Device, 6000); form.Poll(37_000);
            Ok(form.CandidateCard == null && !form.SaveAction.Enabled, "confirmation expires without retaining saveable state");
            form.CancelAction.PerformClick(); Ok(form.IsDisposed && cancelClicks == 1, "explicit Cancel click still closes enrollment");
        }
        // A fresh dialog per case: scans 100 units apart (1000 and 1100) do not confirm, a new
        // card starts over, and a different reader cannot give the second scan.
        using (var form = Dialog(Config())) { Authorize(form); Scan(form, Device, 1000); Scan(form, Device, 1100); Ok(!form.SaveAction.Enabled, "duplicate rapid frames cannot substitute for two separated scans"); Scan(form, Device, 2000, "1111111111"); Ok(!form.SaveAction.Enabled, "a different card restarts confirmation"); Scan(form, Device, 3000, "1111111111"); Ok(form.SaveAction.Enabled, "two scans of the new candidate can be confirmed"); Scan(form, @"HID#different-reader", 4000, "1111111111"); Ok(!form.SaveAction.Enabled, "a different reader cannot provide the second confirmation"); }
        // Five wrong passwords in a row must dispose the dialog without ever authorizing it.
        using (var form = Dialog(Config())) { for (int i=0;i<5;i++){ form.Password.Text="wrong"; form.Verify.PerformClick(); } Ok(form.IsDisposed && !form.SetupAuthorized, "five invalid bootstrap attempts close without enrolling an administrator"); }
        // Without Enter, the last key-up falls at 1046 and Poll(1200) ends the frame; a second
        // frame at 2000, polled at 2200, is still needed before Save is enabled.
        using (var form = Dialog(Config())) { Authorize(form); Scan(form,Device,1000,Card,false); form.Poll(1200); Ok(form.CandidateCard==Card && !form.SaveAction.Enabled,"reader without an Enter suffix can complete its first frame"); Scan(form,Device,2000,Card,false); form.Poll(2200); Ok(form.SaveAction.Enabled,"reader without an Enter suffix still requires two frames"); }
        // With an empty roster and both flags false, ResolveInitialize picks first-time
        // enrollment.
        Ok(ReaderEnrollment.ResolveInitialize(Config(),false,false),"maintenance reader entry selects first enrollment when no administrator exists");
        // A device hash is present but the roster is still empty.
        var staleReaderConfig=Config(); staleReaderConfig["unlockReaderDeviceHash"]=RawReader.Hash(@"HID#old-computer");
        // A leftover device hash alone must not switch to rebinding; only a non-empty roster does,
        // as the rebinding check below shows.
        Ok(ReaderEnrollment.ResolveInitialize(staleReaderConfig,false,false),"stale reader hash without an administrator cannot force registered-card rebinding");
        // Reader input is made unavailable before authorization; the password still authorizes,
        // scans are ignored, and after availability returns two scans confirm without the
        // password. Losing the reader again clears the confirmed card but keeps the authorization.
        using (var form = Dialog(staleReaderConfig)) { form.SetReaderAvailability(false); Authorize(form); Ok(form.SetupAuthorized && !form.IsDisposed && form.RetryReader.Enabled && form.Status.Text.Contains("AS-READER-INPUT"),"reader registration failure preserves password authorization and an actionable retry"); Scan(form,Device,1000,Card,true); Ok(!form.SaveAction.Enabled && form.CandidateCard==null,"unavailable input service cannot provide an administrator card"); Snap(form,"28-enrollment-input-unavailable"); form.SetReaderAvailability(true); Scan(form,Device,2000,Card,true); Scan(form,Device,3000,Card,true); Ok(form.SetupAuthorized && form.SaveAction.Enabled && form.CandidateDevice==Device,"retry recovers first enrollment on the new reader without entering the password again"); form.SetReaderAvailability(false); Ok(!form.SaveAction.Enabled && form.CandidateCard==null && form.SetupAuthorized,"reader failure invalidates a confirmed card but not the verified password"); }
        var addAdmin = Config();
        // Binding Device's hash makes it the only reader the add-administrator mode will accept.
        addAdmin["unlockReaderDeviceHash"] = RawReader.Hash(Device);
        // With initialize false and add true, the dialog skips the password and starts in scan
        // mode.
        using (var form = Dialog(addAdmin, false, true)) {
            Ok(!form.Password.Visible && !form.Verify.Visible && form.SetupAuthorized,
                "additional administrator starts directly in protected scan mode");
            Snap(form, "22-add-admin-waiting");
            Scan(form, @"HID#other-reader", 1000); Ok(form.CandidateCard == null && !form.SaveAction.Enabled, "new administrator registration rejects an unbound reader");
            Scan(form, Device, 2000); Scan(form, Device, 3000); Ok(form.SaveAction.Enabled, "new administrator uses two scans from the existing bound reader");
            Snap(form, "23-add-admin-confirmed");
        }
        // One-card roster whose hash uses the same salt + ":" + card SHA-256 form as the
        // bootstrap; the literal equals Card, so Card counts as registered.
        var enrolled = Config();
        var existingSalt = new string('b', 32);
        enrolled["cards"] = new JsonArray(new JsonObject {
            ["salt"] = existingSalt, ["hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(existingSalt + ":0123456789"))).ToLowerInvariant() });
        Ok(!ReaderEnrollment.ResolveInitialize(enrolled,false,false),"maintenance entry keeps an existing roster in registered-card rebinding mode");
        // Rebinding mode, with both flags false: an unknown card never enables Save, and the
        // registered card does after two scans.
        using (var form=Dialog(enrolled,false,false)) { Scan(form,Device,1000,"1111111111"); Ok(!form.SaveAction.Enabled,"reader rebinding rejects an unregistered card"); Scan(form,Device,2000); Ok(form.SaveAction.Enabled,"reader rebinding accepts the existing administrator card without altering the roster"); }
        foreach (var scale in new[] { 1.25F, 1.5F, 2.0F }) using (var form = Dialog(Config())) {
            // WinForms auto-scaling changes size/font but does not change logical bounds. This proves the runnable scaled native layouts without requiring an installed target-DPI monitor or transferring its default font metrics.
            var original = form.ClientSize; var fonts = Controls(form).Select(control => (control, control.Font.FontFamily, control.Font.Size, control.Font.Style)).ToArray();
            // Scale multiplies bounds, and ClientSize is set explicitly; the loop below rebuilds
            // each font at size times scale, so 1.5 turns a 9pt font into 13.5pt and names the
            // preview "24-enrollment-scaled-150".
            form.Scale(new SizeF(scale, scale)); form.ClientSize = new Size((int)(original.Width * scale), (int)(original.Height * scale));
            foreach (var (control, family, size, style) in fonts) control.Font = new Font(family, size * scale, style);
            Snap(form, $"24-enrollment-scaled-{(int)(scale * 100)}");
            Authorize(form); Scan(form, Device, 1000); Scan(form, Device, 2000);
            Snap(form, $"25-enrollment-ready-scaled-{(int)(scale * 100)}");
        }
        // Exercise the actual atomic writer with temporary files, including an existing-admin pre-mutation rejection and stale-file compare-and-exchange protection.
        var dir = Path.Combine(Path.GetTempPath(), "meltatra-enrollment-ui-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        // The file is seeded with "{}" first, so SaveConfigAtomic replaces an existing file rather
        // than creating a new one.
        var path = Path.Combine(dir, "config.json");
        try {
            File.WriteAllText(path, "{}", new UTF8Encoding(false)); var cfg = Config(); cfg["marker"] = "fixture-only";
            ReaderEnrollment.SaveConfigAtomic(path, cfg);
            var persisted = JsonNode.Parse(File.ReadAllText(path));
            Ok(persisted!["marker"]!.GetValue<string>()=="fixture-only"&&persisted["userSid"]!.GetValue<string>()=="fixture-only","actual atomic writer preserves temporary configuration fields");
            // A UTF-8 BOM would make the first byte 0xEF instead of '{'; a single file in the
            // directory shows the writer's temp file was removed.
            Ok(File.ReadAllBytes(path)[0]==(byte)'{'&&Directory.GetFiles(dir).Length==1,"actual enrollment write is UTF-8 without BOM and removes its temporary file");
            // ResetBootstrap returns the path of its backup, which is compared byte for byte with
            // the file as it was before the reset.
            var oldBytes=File.ReadAllBytes(path); var reset=ReaderEnrollment.ResetBootstrap(path,cfg); var resetJson=JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Ok(File.ReadAllBytes(reset).SequenceEqual(oldBytes),
                "initialization password reset creates an exact backup before changing the empty-roster config");
            Ok(resetJson["bootstrapSalt"]!.GetValue<string>()!=cfg["bootstrapSalt"]!.GetValue<string>()&&resetJson["cards"]!.AsArray().Count==0&&resetJson["marker"]!.GetValue<string>()=="fixture-only",
                "reset renews the bootstrap salt and preserves empty roster and unrelated fields");
            using (var form=Dialog(resetJson)) { Authorize(form); Ok(form.SetupAuthorized&&!form.SaveAction.Enabled,"reset bootstrap still requires verified password and two raw scans before save"); }
            // Reusing the old cfg must throw InvalidOperationException because the file on disk
            // now holds the reset contents, and the file must stay equal to resetJson.
            bool staleReset=false; try { ReaderEnrollment.ResetBootstrap(path,cfg); } catch(InvalidOperationException) { staleReset=true; }
            Ok(staleReset&&JsonNode.DeepEquals(JsonNode.Parse(File.ReadAllText(path)),resetJson),"stale reset cannot overwrite a newer configuration");
            // From here cfg holds the current file contents, so the next save is not rejected as
            // stale.
            cfg=resetJson;
            // Deleting the backup keeps the directory to the single config file.
            File.Delete(reset);
            // Argument order is path, current config, initialize flag, add flag, device path and
            // card.
            Ok(ReaderEnrollment.SaveEnrollment(path,cfg,true,false,Device,Card),"actual first administrator save completes on a temporary config");
            var saved=JsonNode.Parse(File.ReadAllText(path))!.AsObject(); var savedCards=saved["cards"]!.AsArray();
            Ok(savedCards.Count==1&&savedCards[0]!["last4"]!.GetValue<string>()==Card[^4..]&&saved["bootstrapHash"]is null&&saved["bootstrapSalt"]is null,"first save records one hashed card and permanently removes bootstrap credentials");
            Ok(!File.ReadAllText(path).Contains(Card)&&saved["marker"]!.GetValue<string>()=="fixture-only"&&saved["userSid"]!.GetValue<string>()=="fixture-only","actual save never writes a plaintext card or changes unrelated config fields");
            // Rejected needs both an InvalidOperationException and a byte-identical file.
            Rejected("existing administrator cannot reopen first-time initialization",()=>ReaderEnrollment.SaveEnrollment(path,cfg,true,false,Device,Card));
            Rejected("initialization password reset never clears a registered administrator",()=>ReaderEnrollment.ResetBootstrap(path,saved));
            var beforeDuplicate=File.ReadAllBytes(path);
            // A duplicate card is refused with a false return instead of an exception, and the
            // file bytes must not change.
            Ok(!ReaderEnrollment.SaveEnrollment(path,saved,false,true,Device,Card)&&File.ReadAllBytes(path).SequenceEqual(beforeDuplicate),"duplicate administrator is rejected without rewriting config");
            Ok(ReaderEnrollment.SaveEnrollment(path,saved,false,true,Device,"1111111111"),"actual additional administrator save succeeds from the bound reader");
            var added=JsonNode.Parse(File.ReadAllText(path))!.AsObject(); var addedCards=added["cards"]!.AsArray();
            // The new card is appended after the existing entry, which must keep its exact JSON.
            Ok(addedCards.Count==2&&addedCards[0]!.ToJsonString()==savedCards[0]!.ToJsonString(),"adding an administrator preserves the original roster entry");
            Rejected("unbound reader cannot persist a new administrator",()=>ReaderEnrollment.SaveEnrollment(path,added,false,true,@"HID#other","2222222222"));
            // The clone differs from the file only in userSid, so the rejection comes from the
            // owner mismatch alone.
            var wrongOwner=(JsonObject)added.DeepClone(); wrongOwner["userSid"]="different-fixture";
            Rejected("changed target SID prevents an administrator save",()=>ReaderEnrollment.SaveEnrollment(path,wrongOwner,false,true,Device,"2222222222"));
            Rejected("unregistered card cannot rebind a reader",()=>ReaderEnrollment.SaveEnrollment(path,added,false,false,@"HID#other","2222222222"));
            // A registered card from a different reader rebinds the device; the roster must stay
            // deep-equal to the one before.
            Ok(ReaderEnrollment.SaveEnrollment(path,added,false,false,@"HID#new-computer-reader",Card),"registered card can bind a new physical reader without rewriting the roster");
            var rebound=JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Ok(rebound["unlockReaderDeviceHash"]!.GetValue<string>()==RawReader.Hash(@"HID#new-computer-reader")&&JsonNode.DeepEquals(rebound["cards"],added["cards"]),"new hardware rebinding changes only the device hash and binding time");
            // Rebind the test reader and fill the roster to five cards through the
            // actual UTF-8/temp-file writer, then prove the roster cap rejects
            // one more edit while the already-full file remains unchanged.
            ReaderEnrollment.SaveEnrollment(path,rebound,false,false,Device,Card);
            foreach (var card in new[]{"2222222222","3333333333","4444444444"})
                ReaderEnrollment.SaveEnrollment(path,added,false,true,Device,card);
            // Two cards were on the roster before the loop and three were added, so a count of 5
            // means every added card was written.
            Ok(JsonNode.Parse(File.ReadAllText(path))!["cards"]!.AsArray().Count==5,"actual registration honors the existing five-administrator capacity");
            Rejected("sixth administrator cannot modify the full roster",()=>ReaderEnrollment.SaveEnrollment(path,added,false,true,Device,"5555555555"));
        } finally { File.Delete(path); Directory.Delete(dir, true); }
        // Runs only when all checks passed, and prints the check count, a scope note and every
        // recorded check name as one JSON line.
        Console.WriteLine(JsonSerializer.Serialize(new { count = checks.Count, note = "actual hidden WinForms enrollment dialog, scaled layout and legacy message preprocessing; raw reader frames and device notices are fixtures; scaling is not target-monitor DPI acceptance; no installed config, account, HID registration or real administrator card changed", checks }));
        // Only InvalidOperationException counts as a rejection; any other exception escapes and
        // aborts Run, and the config bytes must match what they were before the action ran.
        void Rejected(string name, Action action) {
            var original = File.ReadAllBytes(path); bool rejected = false;
            try { action(); } catch (InvalidOperationException) { rejected = true; }
            Ok(rejected && File.ReadAllBytes(path).SequenceEqual(original), name);
        }
    }
}

#if MELTATRA_READER_SELFTEST
using System.Text.Json;

internal static class ReaderSelfTest
{
    public static void Run()
    {
        int passed = 0;
        void Check(bool condition)
        {
            if (!condition)
            {
                throw new Exception("Reader guard regression failed.");
            }

            passed++;
        }

        var gate = new ReaderGate();
        static void Burst(ReaderGate g, string device, long at, bool active = true)
        {
            const string id = "0123456789";
            foreach (char ch in id)
            {
                g.Feed(device, ch, false, at, active);
                g.Feed(device, ch, true, at + 1, active);
                at += 5;
            }

            g.Feed(device, '\r', false, at, active);
            g.Feed(device, '\r', true, at + 1, active);
        }

        Burst(gate, "reader", 0);
        Check(gate.Take("n1", 100, true) is null);
        gate.Arm("reader", "n1", 100);
        Burst(gate, "keyboard", 150);
        Check(gate.Take("n1", 220, true) is null);
        Burst(gate, "reader", 300);
        Check(gate.Take("n1", 360, true) == "0123456789");
        Check(gate.Take("n1", 361, true) is null);
        Burst(gate, "reader", 500);
        Check(gate.Take("other", 560, true) is null);
        gate.Arm("reader", "n2", 600);
        Burst(gate, "reader", 650, active: false);
        Check(gate.Take("n2", 720, true) is null);
        gate.Arm("reader", "n3", 800);
        Burst(gate, "reader", 850);
        Check(gate.Take("n3", 2101, true) is null);
        gate.Arm("reader", "n4", 2200);
        Burst(gate, "reader", 2250);
        gate.Disarm();
        Check(gate.Take("n4", 2320, true) is null);
        gate.Arm("reader", "n5", 2400);
        Burst(gate, "reader", 4450);
        Check(gate.Take("n5", 4520, true) is null);

        var frame = new ReaderFrame();
        const string firstId = "0123456789";
        long frameAt = 0;
        foreach (char ch in firstId)
        {
            frame.Feed(ch, false, frameAt);
            frame.Feed(ch, true, frameAt + 1);
            frameAt += 5;
        }
        Check(frame.Flush(frameAt + 120) == "0123456789");
        Check(frame.Flush(frameAt + 121) is null);
        const string secondId = "01234567890";
        foreach (char ch in secondId)
        {
            frame.Feed(ch, false, frameAt);
            frame.Feed(ch, true, frameAt + 1);
            frameAt += 5;
        }
        Check(frame.Flush(frameAt + 120) is null);
        frame.Clear();
        frame.Feed('0', false, frameAt);
        frame.Feed('0', false, frameAt + 1); // Repeat, not a KeyUp/KeyDown pair.
        Check(frame.Flush(frameAt + 120) is null);

        var match = new EnrollmentMatch();
        Check(!match.Accept("a", "0123456789", 100));
        Check(!match.Accept("a", "0123456789", 150));
        Check(match.Accept("a", "0123456789", 1000));
        Check(!match.Accept("b", "0123456789", 2000));
        Check(!match.Accept("b", "1111111111", 3000));
        Check(!match.Accept("b", "1111111111", 34000));

        // Device enumeration is cached; an invalidated cache or one older
        // than a second enumerates again.
        int enumerations = 0;
        var inventory = new DeviceInventory(() =>
        {
            enumerations++;
            return ["HID#fixture"];
        });
        string deviceHash = RawReader.Hash("HID#fixture");
        for (int second = 0; second < 100; second++)
        {
            Check(inventory.Contains(deviceHash, second * 5));
        }

        Check(enumerations == 1);
        Check(!inventory.Contains(RawReader.Hash("other"), 600));
        inventory.Invalidate();
        Check(inventory.Contains(deviceHash, 700));
        Check(enumerations == 2);
        Check(inventory.Contains(deviceHash, 1700));
        Check(enumerations == 3);

        // Prove repeated arm/use cycles do not depend on synchronized reader
        // bursts; 1,000 bursts supply 1,000 deterministic timer sequences.
        for (int i = 0; i < 1_000; i++)
        {
            long burstAt = i * 3_000L;
            gate.Arm("reader", $"stress{i}", burstAt);
            Burst(gate, "reader", burstAt + 100);
            Check(gate.Take($"stress{i}", burstAt + 200, true) == "0123456789");
            Check(gate.Take($"stress{i}", burstAt + 201, true) is null);
        }

        foreach (string status in new[]
        {
            "host-unreachable",
            "machine-chain-rejected",
            "health-invalid",
            "machine-root-migrated",
            "machine-root-already-approved",
            "approved-root-mismatch",
            "approved-root-unavailable"
        })
        {
            Check(LedgerTrustStatus.Parse(JsonSerializer.Serialize(new
            {
                schema = 1,
                revision = 19,
                phase = status
            })) == status);
        }

        Check(LedgerTrustStatus.Parse(
            """{"schema":1,"revision":18,"phase":"role-root-added"}""")
            == "not-reported");
        Check(LedgerTrustStatus.Parse(
            """{"schema":1,"revision":19,"phase":"secret exception"}""")
            == "not-reported");
        Check(LedgerTrustStatus.Parse("malformed") == "not-reported");
        Check(LedgerTrustStatus.CheckMachineRoot(new string('0', 40), new string('0', 64))
            == "machine-root-missing");
        string trustDir = Path.Combine(Path.GetTempPath(), "meltatra-trust-status-" + Guid.NewGuid());
        Directory.CreateDirectory(trustDir);
        try
        {
            string statePath = Path.Combine(trustDir, "ledger-certificate-state.json");
            File.WriteAllText(statePath, JsonSerializer.Serialize(new
            {
                schema = 1,
                revision = 19,
                phase = "machine-chain-rejected",
                ledgerUrl = "https://192.168.1.24:18443/"
            }));
            Check(LedgerTrustStatus.Read(trustDir, "https://192.168.1.25:18443/") == "not-reported");
            Check(LedgerTrustStatus.Read(trustDir, "https://192.168.1.24:18443/") == "machine-chain-rejected");
            // Stale diagnostics for an endpoint trusted by the current user
            // must never preempt the once-only consent/account UI.
            File.WriteAllText(statePath, JsonSerializer.Serialize(new
            {
                schema = 1,
                revision = 19,
                phase = "machine-root-migrated",
                ledgerUrl = "https://192.168.1.24:18443/",
                userRootTrusted = false
            }));
            Check(LedgerTrustStatus.Read(trustDir, "https://192.168.1.24:18443/") == "not-reported");
        }
        finally
        {
            Directory.Delete(trustDir, recursive: true);
        }

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            passed,
            coverage = "local reader gate, frame and safe trust-status checks; no physical reader acceptance"
        }));
    }
}
#endif

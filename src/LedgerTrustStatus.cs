/*
 * Reports the ledger certificate trust phase from a small JSON state file. For the two phases that
 * claim a machine root, it also checks that root against the local machine's trusted root store.
 * Read loads the file and uses Parse to accept only known phases from schema 1 revision 19. It
 * checks the file's ledgerUrl against the configured one and returns a phase. The root check runs
 * on a background task through CheckMachineRoot, and its result is cached in static fields keyed
 * by URL, certificate hashes and file write time. A finished check is rerun at most every 30
 * seconds, and failures become "not-reported".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

static class LedgerTrustStatus
{
    /// <summary>
    /// Static state shared by every Read call: checkKey names the URL, thumbprint, hash and file
    /// version the current task checks, and nextCheck is the UTC time after which a finished check
    /// is rerun.
    /// </summary>
    static string checkKey = "";
    static System.Threading.Tasks.Task<string>? currentCheck;
    static DateTime nextCheck;

    internal static string Parse(string json)
    {
        try
        {
            // Oversized input is rejected before parsing; missing properties, wrong value kinds or
            // malformed JSON throw into the catch and give "not-reported".
            if (json.Length > 8192) return "not-reported";
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("revision").GetInt32() != 19) return "not-reported";
            var phase = root.GetProperty("phase").GetString();
            // Only phases in this fixed list pass through; any other string, or a null phase,
            // becomes "not-reported".
            return phase is "not-configured" or "health-invalid" or "machine-root-already-approved" or
                "machine-root-migrated" or "health-request-failed" or "host-unreachable" or "health-not-ready" or
                "certificate-missing" or "certificate-name-mismatch" or "approved-root-unavailable" or
                "machine-chain-rejected" or "approved-root-mismatch" or "machine-root-missing" or
                "tls-handshake-failed" or "probe-failed" ? phase! : "not-reported";
        }
        catch { return "not-reported"; }
    }

    internal static string CheckMachineRoot(string thumbprint, string sha256)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            foreach (var certificate in store.Certificates)
            {
                // Both comparisons are ordinal against the uppercase hex of Thumbprint and
                // Convert.ToHexString, so lowercase values from the file never match and the
                // result is "machine-root-missing".
                if (certificate.Thumbprint != thumbprint || Convert.ToHexString(SHA256.HashData(certificate.RawData)) != sha256) continue;
                using var chain = new X509Chain();
                // The chain uses no relaxed verification flags, online revocation with a 3-second
                // retrieval timeout and the given application-policy OID; any exception, such as
                // from opening the store, counts as a rejected chain.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(3);
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                return chain.Build(certificate) ? "role-machine-root-trusted" : "role-chain-rejected";
            }
            return "machine-root-missing";
        }
        catch { return "role-chain-rejected"; }
    }

    public static string Read(string directory, string ledgerUrl)
    {
        try
        {
            var file = new FileInfo(Path.Combine(directory, "ledger-certificate-state.json"));
            // Files that are missing, larger than 8192 bytes or reparse points are not read.
            if (!file.Exists || file.Length > 8192 || file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return "not-reported";
            var json = File.ReadAllText(file.FullName);
            var phase = Parse(json);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // not-configured is only believed when no ledger URL is configured; otherwise the file
            // must name the caller's URL.
            if (phase == "not-configured") return ledgerUrl == "" ? phase : "not-reported";
            if (root.GetProperty("ledgerUrl").GetString() != ledgerUrl) return "not-reported";
            // Other phases are returned as they are; the migrated and already-approved phases also
            // need machineStoreVerified and a 40-character thumbprint and 64-character SHA-256 in
            // hex.
            if (phase is not ("machine-root-migrated" or "machine-root-already-approved")) return phase;
            if (!root.GetProperty("machineStoreVerified").GetBoolean()) return "not-reported";
            var thumb = root.GetProperty("thumbprint").GetString() ?? "";
            var sha = root.GetProperty("sha256").GetString() ?? "";
            if (thumb.Length != 40 || sha.Length != 64 || !thumb.All(char.IsAsciiHexDigit) || !sha.All(char.IsAsciiHexDigit)) return "not-reported";
            var roleKey = ledgerUrl + thumb + sha + file.LastWriteTimeUtc.Ticks;
            // While a check runs, a request with its own key gets the file phase and any other key
            // gets "not-reported".
            if (currentCheck is {IsCompleted: false}) return roleKey == checkKey ? phase : "not-reported";
            // A changed key or an expired 30-second window starts a fresh check and answers with
            // the file phase for now; rewriting the file changes LastWriteTimeUtc ticks and so the
            // key.
            if (roleKey != checkKey || DateTime.UtcNow >= nextCheck)
            {
                checkKey = roleKey;
                nextCheck = DateTime.UtcNow.AddSeconds(30);
                currentCheck = System.Threading.Tasks.Task.Run(() => CheckMachineRoot(thumb, sha));
                return phase;
            }
            // Within the window a successfully completed check gives its role result, while a
            // faulted task falls back to the file phase.
            return currentCheck?.IsCompletedSuccessfully == true ? currentCheck.Result : phase;
        }
        catch { return "not-reported"; }
    }
}

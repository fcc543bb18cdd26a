/*
 * Runs the built Security.exe as a separate mono process with command-line switches and checks its
 * exit code and trimmed standard output, parsing it as JSON where needed. Run starts the program
 * from the test assembly's folder with every argument quoted. Config writes JSON into a new temp
 * file whose path is then passed to --inspect-config. The assembly attribute turns off parallel
 * runs for every test class, so tests that share the installed config and the reader file never
 * run at once.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandLineTests
{
    /// <summary>
    /// Folder of the test assembly, where Security.exe is expected; both Run overloads start there
    /// and the non-administrator test copies every file from it.
    /// </summary>
    internal static readonly string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;

    /// <summary>Runs the program as its callers do, under Mono in its own folder, and returns its exit code and output.</summary>
    internal static (int Code, string Output) Run(params string[] args) => Run(out _, args);

    /// <summary>
    /// Standard error is read on a task while standard output is read on this thread, so neither
    /// pipe can fill up and block the child while the other is drained; error comes back untrimmed,
    /// output trimmed.
    /// </summary>
    internal static (int Code, string Output) Run(out string error, params string[] args)
    {
        // Each argument is wrapped in double quotes and joined with spaces, e.g.
        // ("--inspect-config", "/tmp/a b.json") gives "Security.exe" "--inspect-config" "/tmp/a
        // b.json", so a path with spaces stays one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { "Security.exe" }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // Waiting after both reads makes ExitCode available; by then standard error has ended, so
        // Result returns at once.
        process.WaitForExit();
        error = errors.Result;
        return (process.ExitCode, output.Trim());
    }

    /// <summary>
    /// Writes the JSON into a fresh empty temp file and returns its path; the file is not deleted
    /// afterwards.
    /// </summary>
    static string Config(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void SelfTestPasses()
    {
        var (code, output) = Run("--self-test");
        Assert.Equal(0, code);
        // Only a positive passed count is required; other fields of the report are not checked.
        Assert.True(JsonNode.Parse(output)!["passed"]!.GetValue<int>() > 0);
    }

    [Fact]
    public void InspectConfigReportsRegisteredAfterSalesConfig()
    {
        // One card with any salt and hash makes the config valid; completeBootstrap is false
        // because the config has no bootstrap fields at all.
        var (code, output) = Run("--inspect-config", Config("""{"role":"after-sales","cards":[{"salt":"a","hash":"b"}]}"""));
        Assert.Equal(0, code);
        Assert.Equal("""{"valid":true,"completeBootstrap":false,"role":true}""", output);
    }

    [Theory]
    // Without cards a well-formed bootstrap counts, a salt one character short does not; the role needs after-sales.
    [InlineData("[]", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "after-sales", """{"valid":false,"completeBootstrap":true,"role":true}""")]
    [InlineData("[]", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "after-sales", """{"valid":false,"completeBootstrap":false,"role":false}""")]
    [InlineData("[]", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "kiosk", """{"valid":false,"completeBootstrap":true,"role":false}""")]
    public void InspectConfigCountsBootstrapOnlyWithoutCards(string cards, string salt, string role, string expected)
    {
        var hash = new string('f', 64);
        // In this $$ raw string the doubled braces interpolate role, cards, hash and salt, while
        // single braces stay literal JSON.
        var (code, output) = Run("--inspect-config", Config($$"""{"role":"{{role}}","cards":{{cards}},"bootstrapHash":"{{hash}}","bootstrapSalt":"{{salt}}"}"""));
        Assert.Equal(0, code);
        Assert.Equal(expected, output);
    }

    [Fact]
    public void InspectConfigRejectsMissingOrMalformedFiles()
    {
        Assert.Equal((1, """{"valid":false}"""), Run("--inspect-config", Config("not json")));
        // A random GUID file name in the temp folder surely does not exist, and that gives the
        // same exit code 1 and reply as unparseable content.
        Assert.Equal((1, """{"valid":false}"""), Run("--inspect-config", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
    }
}

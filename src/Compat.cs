using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// net48 forms of the .NET 5+ members the files call that Polyfill lacks or answers wrongly here.
/// </summary>
enum HighDpiMode { SystemAware }
static class Compat
{
    // net48 takes its DPI mode from the manifest or app config, so the call has nothing to set.
    extension(Application) { public static bool SetHighDpiMode(HighDpiMode mode) => true; }
    extension(Task task) { public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion; }
    // A .NET Framework build runs only on Windows, or on Mono standing in for it.
    extension(OperatingSystem) { public static bool IsWindows() => true; }
    // Under Mono the process image is mono itself; the program's own .exe is the entry assembly.
    extension(Environment) { public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location; }
}

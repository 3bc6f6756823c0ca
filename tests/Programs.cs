/*
 * Starts the built programs under mono the way their callers do: lines on standard input, output
 * lines and the exit code back. Each test gives them a HOME of its own, which holds the user's
 * folders, the registry and the stand-ins' state.
 */
using System.Diagnostics;

static class Programs {
  public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  public static string Exe(string part, string name) => Path.Combine(Root, part, "bin/Debug/net48", name);
  public static string LocalAccess => Exe("LocalAccess", "LocalAccess.exe");

  public static string NewHome() {
    var home = Path.Combine(Path.GetTempPath(), "psp-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(home);
    return home;
  }

  public static ProcessStartInfo Start(string home, string command, string args) {
    var info = new ProcessStartInfo(command, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
    info.Environment["HOME"] = home;
    info.Environment.Remove("XDG_DATA_HOME");
    return info;
  }

  public static (int Code, string[] Lines) Run(string home, string args, params string[] input) => Run(Start(home, "mono", LocalAccess + " " + args), input);

  public static (int Code, string[] Lines) Run(ProcessStartInfo info, params string[] input) {
    using var process = Process.Start(info);
    var error = process.StandardError.ReadToEndAsync();
    foreach (var line in input) process.StandardInput.WriteLine(line);
    process.StandardInput.Close();
    var output = process.StandardOutput.ReadToEnd();
    Assert.True(process.WaitForExit(60000), "timed out");
    return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
  }

  public static JsonElement Json(string line) => JsonDocument.Parse(line).RootElement;
}

/*
 * Setup.exe and Desinstalar.exe, run as their user does: the test install from the command line,
 * the dialogs on the display that the test command provides (xvfb-run), clicked and answered
 * with xdotool.
 */
using System.Diagnostics;
using static Programs;

/// <summary>
/// Runs Setup.exe and Desinstalar.exe under mono with a home folder made when the class is
/// constructed, which xUnit does once per test, then checks the files, registry folders and
/// shortcuts they leave. Open points TMPDIR into that home, so TestError and the uninstall-copy
/// check read from a place each test owns. Window polls xdotool until a title shows or disappears,
/// and Answer builds on it to dismiss one dialog at a time. Tests that answer several dialogs rely
/// on each one closing before the next search.
/// </summary>
public class InstallTests {
  readonly string home = NewHome();
  string Installed => Path.Combine(home, ".local/share/Programs/PrintStudioPro");
  /// <summary>
  /// Mono keeps the registry as folders with lower-cased key names and values in values.xml, which
  /// is why this path is lower case.
  /// </summary>
  string Uninstall => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/printstudiopro");
  string[] Shortcuts => new[] { Path.Combine(home, "Desktop/Print Studio Pro.lnk"), Path.Combine(home, "Print Studio Pro.lnk") };

  Process Open(string exe, string args) {
    var info = Start(home, "mono", "\"" + exe + "\" " + args);
    // TestError and the uninstall test read from home/tmp, so the temporary folder must point
    // there rather than to the system one.
    info.Environment["TMPDIR"] = Path.Combine(home, "tmp");
    info.WorkingDirectory = home;
    Directory.CreateDirectory(info.Environment["TMPDIR"]);
    return Process.Start(info);
  }
  int TestInstall(string folder) {
    using var setup = Open(Exe("Setup", "Setup.exe"), "--test-install \"" + folder + "\"");
    Assert.True(setup.WaitForExit(60000));
    return setup.ExitCode;
  }
  string TestError => File.ReadAllText(Path.Combine(home, "tmp/PrintStudioPro-setup-test-error.txt"));

  static string Xdotool(string args) =>
    string.Join("\n", Run(new ProcessStartInfo("xdotool", args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }).Lines);
  // The id of the first window whose title matches, once it shows; or, with shown false, once none does.
  static string Window(string title, bool shown = true) {
    // Searches every 300 ms and gives up after 60 seconds with a TimeoutException naming the
    // title.
    for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(300)) {
      var found = Xdotool("search --onlyvisible --name \"" + title + "\"");
      // With shown true, output "123\n456" returns "123"; with shown false, empty output returns
      // "" once no visible window matches.
      if ((found != "") == shown) return found.Split('\n')[0];
    }
    throw new TimeoutException(title);
  }
  // Presses Return on a message box with this title once it shows, and waits until it is gone.
  static void Answer(string title) {
    Window(title);
    // Without --window, xdotool sends the key to the focused window, so the dialog must have focus
    // when it shows.
    Xdotool("key Return");
    Window(title, false);
  }

  [Fact]
  public void TestInstallUnpacksTheProgramsAndReplacesAnEarlierInstall() {
    var folder = Path.Combine(home, "apps/PrintStudioPro");
    Assert.Equal(0, TestInstall(folder));
    foreach (var name in new[] { "PrintStudioPro.exe", "Desinstalar.exe", "LocalAccess.exe", "Windows.dll" }) Assert.True(File.Exists(Path.Combine(folder, name)), name);
    Assert.Equal("print-studio-pro|29.6.2", File.ReadAllText(Path.Combine(folder, ".printstudio-install")));
    // A second install into the same folder succeeds because the marker file written by the first
    // one is there, and apps still holds only PrintStudioPro afterwards.
    Assert.Equal(0, TestInstall(folder));
    Assert.True(File.Exists(Path.Combine(folder, "PrintStudioPro.exe")));
    Assert.Equal(new[] { "PrintStudioPro" }, Directory.GetFileSystemEntries(Path.Combine(home, "apps")).Select(Path.GetFileName));
  }

  [Fact]
  public void TestInstallRefusesAnotherNameAndAFolderWithoutTheMarker() {
    Assert.Equal(1, TestInstall(Path.Combine(home, "apps/Other")));
    Assert.Contains("La carpeta de destino debe llamarse PrintStudioPro.", TestError);
    // The name check refuses before anything is created, so not even the parent folder exists.
    Assert.False(Directory.Exists(Path.Combine(home, "apps")));
    var foreign = Path.Combine(home, "mine/PrintStudioPro");
    Directory.CreateDirectory(foreign);
    File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
    // A folder with the right name but no marker is refused, and its own notes.txt is left as the
    // only entry.
    Assert.Equal(1, TestInstall(foreign));
    Assert.Contains("La carpeta ya existe y no pertenece a una instalación reconocida.", TestError);
    Assert.Equal(new[] { "PrintStudioPro" }, Directory.GetFileSystemEntries(Path.Combine(home, "mine")).Select(Path.GetFileName));
    Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(foreign).Select(Path.GetFileName));
  }

  [Fact]
  public void SetupInstallsTheWebViewRuntimeAndTheProgramThenOpensIt() {
    using var setup = Open(Exe("Setup", "Setup.exe"), "");
    Xdotool("mousemove --window " + Window("^Instalar Print Studio Pro$") + " 450 176 click 1");
    Answer("^Print Studio Pro$");
    Assert.True(File.Exists(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}/values.xml")));
    Assert.Equal("print-studio-pro|29.6.2", File.ReadAllText(Path.Combine(Installed, ".printstudio-install")));
    foreach (var link in Shortcuts) Assert.Contains("TargetPath=" + Path.Combine(Installed, "PrintStudioPro.exe"), File.ReadAllText(link));
    Assert.Contains("Desinstalar.exe", File.ReadAllText(Path.Combine(Uninstall, "values.xml")));
    Assert.True(setup.WaitForExit(60000));
    Assert.Equal(0, setup.ExitCode);
  }

  [Fact]
  public void DesinstalarHandsOverToACopyThatRemovesTheInstall() {
    Assert.Equal(0, TestInstall(Installed));
    // Empty shortcut files and a placeholder uninstall key give the uninstall something to remove,
    // which the last checks confirm is gone.
    foreach (var link in Shortcuts) { Directory.CreateDirectory(Path.GetDirectoryName(link)); File.WriteAllText(link, ""); }
    Directory.CreateDirectory(Uninstall);
    File.WriteAllText(Path.Combine(Uninstall, "values.xml"), "<values/>");
    using var asking = Open(Path.Combine(Installed, "Desinstalar.exe"), "");
    Answer("^Print Studio Pro$");
    Assert.True(asking.WaitForExit(60000));
    Assert.Equal(0, asking.ExitCode);
    // The first dialog comes from the installed Desinstalar, which exits 0; this second one
    // appears afterwards, and then exactly one PrintStudioPro-uninstall copy must remain in tmp.
    Answer("^Print Studio Pro$");
    Assert.False(Directory.Exists(Installed));
    Assert.DoesNotContain(Shortcuts, File.Exists);
    Assert.False(Directory.Exists(Uninstall));
    Assert.Single(Directory.GetFiles(Path.Combine(home, "tmp"), "PrintStudioPro-uninstall-*.exe"));
  }

  [Fact]
  public void DesinstalarRemovesNoOtherFolderNorOneWithoutTheMarker() {
    var other = Path.Combine(home, "apps/PrintStudioPro");
    Assert.Equal(0, TestInstall(other));
    // This folder has no marker; the other one has a marker but is not this path, and both must be
    // refused with exit code 1 and left in place.
    Directory.CreateDirectory(Installed);
    foreach (var folder in new[] { other, Installed }) {
      using var refused = Open(Exe("Desinstalar", "Desinstalar.exe"), "--remove \"" + folder + "\"");
      Answer("^No se pudo desinstalar$");
      Assert.True(refused.WaitForExit(60000));
      Assert.Equal(1, refused.ExitCode);
    }
    Assert.True(File.Exists(Path.Combine(other, "PrintStudioPro.exe")));
    Assert.True(Directory.Exists(Installed));
  }
}

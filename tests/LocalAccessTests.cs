/*
 * LocalAccess.exe's jobs, each run as the main program runs it: one JSON line in, JSON lines and
 * the exit code out.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static Programs;

public class LocalAccessTests {
  readonly string home = NewHome();
  const string Valid = "{\"ssid\":\"ññññññññññññññññ\",\"password\":\"abc 1234\"}";

  /// <summary>
  /// Each case runs in a fresh process, and only the exit code and the single JSON line it prints
  /// are checked.
  /// </summary>
  [Fact]
  public void ValidateAccessAcceptsAValidLineAndRefusesEachBoundary() {
    var valid = Run(home, "--validate-access", Valid);
    Assert.Equal(0, valid.Code);
    Assert.Equal("{\"valid\":true}", valid.Lines.Single());
    // The accepted password lengths run from 8 ("abc 1234", space included) to 63; the refusal
    // list below steps just past each end.
    Assert.Equal(0, Run(home, "--validate-access", "{\"ssid\":\"Tienda\",\"password\":\"" + new string('x', 63) + "\"}").Code);
    // In order the refused lines are: 17 ñ, a 7-character password, a 64-character password, no
    // password, and an empty line. Each ñ takes two bytes in UTF-8, so the accepted SSID is 32
    // bytes and the refused one 34, although they are only 16 and 17 characters long.
    foreach (var line in new[] {
      "{\"ssid\":\"ñññññññññññññññññ\",\"password\":\"abc 1234\"}",
      "{\"ssid\":\"Tienda\",\"password\":\"abc 123\"}",
      "{\"ssid\":\"Tienda\",\"password\":\"" + new string('x', 64) + "\"}",
      "{\"ssid\":\"Tienda\"}",
      "" }) {
      var refused = Run(home, "--validate-access", line);
      Assert.Equal(1, refused.Code);
      Assert.Equal("error", Json(refused.Lines.Single()).GetProperty("state").GetString());
    }
  }

  [Fact]
  public void ProbeReportsTheAdaptersAndTheHotspotWithoutItsPassword() {
    var probe = Run(home, "--probe");
    Assert.Equal(0, probe.Code);
    var status = Json(probe.Lines.Single());
    Assert.Equal("disponible", status.GetProperty("state").GetString());
    // The expected adapters come from the test's own view of the machine: all non-loopback
    // interfaces, each mapped to its IPv4 addresses joined by commas. Both sides are joined the
    // same way, so address order inside one adapter has to match as well.
    var expected = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
      .ToDictionary(n => n.Name, n => string.Join(",", n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address)));
    var adapters = status.GetProperty("adapters").EnumerateArray()
      .ToDictionary(a => a.GetProperty("name").GetString(), a => string.Join(",", a.GetProperty("addresses").EnumerateArray().Select(x => x.GetProperty("ip").GetString())));
    Assert.Equal(expected.OrderBy(e => e.Key), adapters.OrderBy(e => e.Key));
    var hotspot = status.GetProperty("windowsHotspot");
    // With nothing set up yet, the hotspot reports Off and uses the machine name as its SSID.
    Assert.Equal(("Off", Environment.MachineName), (hotspot.GetProperty("state").GetString(), hotspot.GetProperty("ssid").GetString()));
    // Probe keeps the key but leaves it null, while --windows-access does print the password.
    Assert.Equal(System.Text.Json.JsonValueKind.Null, hotspot.GetProperty("password").ValueKind);
  }

  [Fact]
  public void WindowsAccessPrintsTheSameHotspotOnEveryRun() {
    var first = Run(home, "--windows-access");
    Assert.Equal(0, first.Code);
    var hotspot = Json(first.Lines.Single());
    Assert.Equal(("Off", Environment.MachineName), (hotspot.GetProperty("state").GetString(), hotspot.GetProperty("ssid").GetString()));
    // The pattern 0x21–0x7e means printable ASCII without the space, 8 to 63 characters long.
    Assert.Matches("^[\\x21-\\x7e]{8,63}$", hotspot.GetProperty("password").GetString());
    // A second run in the same HOME must print the identical line, so the password generated the
    // first time is kept there rather than made anew.
    Assert.Equal(first.Lines, Run(home, "--windows-access").Lines);
  }

  [Fact]
  public void CheckFirewallIsNotReadyWithoutAWiFiDirectAdapter() {
    // Exit code 2, not 1, is what this job returns when the adapter is missing.
    Assert.Equal(2, Run(home, "--check-firewall").Code);
  }

  [Fact]
  public void ServingStopsForWantOfAWiFiDirectAdapterOrOnABadAccessLine() {
    // Empty arguments select the serving mode. The status and stop lines are sent, but the process
    // has already quit after the access line, printing one error and exiting 1.
    var serve = Run(home, "", Valid, "status", "stop");
    Assert.Equal(1, serve.Code);
    Assert.StartsWith("No se pudo leer acceso: No se encontro la interfaz Wi-Fi Direct.", Json(serve.Lines.Single()).GetProperty("error").GetString());
    var refused = Run(home, "", "{\"ssid\":\"\",\"password\":\"abc 1234\"}");
    Assert.Equal(1, refused.Code);
    Assert.StartsWith("No se pudo leer acceso: Revisa el nombre de la red", Json(refused.Lines.Single()).GetProperty("error").GetString());
  }

  // The rules that the firewall stand-in holds for this test's user.
  static JsonElement[] Rules(string home) {
    // Start clears XDG_DATA_HOME, so the data directory falls back to its default under this
    // test's HOME.
    var file = Path.Combine(home, ".local/share/WindowsStandIn/firewall.json");
    // When no file was ever written, the result is an empty array, so Assert.Empty passes when
    // nothing was written.
    return File.Exists(file) ? Json(File.ReadAllText(file)).GetProperty("rules").EnumerateArray().ToArray() : new JsonElement[0];
  }

  // A network namespace of the test's own holding the private address 10.77.0.2/24 on vethA.
  sealed class Namespace : IDisposable {
    /// <summary>
    /// There are eight hex digits from a fresh GUID, so tests running together get distinct
    /// namespaces.
    /// </summary>
    public readonly string Name = "psp" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public Namespace() {
      // The order matters: the namespace must exist before links are added to it, and vethA must
      // exist before it gets its address. Each command must exit 0, which in practice needs root.
      foreach (var args in new[] { $"netns add {Name}", $"-n {Name} link add vethA type veth peer name vethB", $"-n {Name} addr add 10.77.0.2/24 dev vethA", $"-n {Name} link set vethA up", $"-n {Name} link set vethB up" })
        Assert.Equal(0, Programs.Run(new ProcessStartInfo("ip", args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }).Code);
    }
    public ProcessStartInfo OwnerLan(string home) => Start(home, "ip", $"netns exec {Name} mono {LocalAccess} --owner-lan");
    /// <summary>
    /// Deleting the namespace also removes the veth pair created inside it.
    /// </summary>
    public void Dispose() => Process.Start("ip", $"netns del {Name}").WaitForExit();
  }

  [Fact]
  public void OwnerLanOpensTheEditorPortToItsSubnetUntilStop() {
    using var ns = new Namespace();
    using var process = Process.Start(ns.OwnerLan(home));
    process.StandardInput.WriteLine("{\"ip\":\"10.77.0.2\"}");
    Assert.Equal("{\"state\":\"activo\"}", process.StandardOutput.ReadLine());
    var rule = Rules(home).Single();
    Assert.Matches("^Print Studio Pro - Editor privado LAN [0-9a-f]{32}$", rule.GetProperty("Name").GetString());
    Assert.Equal(("8767", 6, "10.77.0.2", "10.77.0.0-10.77.0.255", "vethA"), (rule.GetProperty("LocalPorts").GetString(), rule.GetProperty("Protocol").GetInt32(),
      rule.GetProperty("LocalAddresses").GetString(), rule.GetProperty("RemoteAddresses").GetString(), rule.GetProperty("Interfaces").EnumerateArray().Single().GetString()));
    process.StandardInput.WriteLine("status");
    Assert.Equal("{\"state\":\"activo\"}", process.StandardOutput.ReadLine());
    process.StandardInput.WriteLine("stop");
    // Stop should end the process with code 0 within 30 seconds and take its rule with it.
    Assert.True(process.WaitForExit(30000));
    Assert.Equal(0, process.ExitCode);
    Assert.Empty(Rules(home));
  }

  [Fact]
  public void OwnerLanRefusesAnAddressNotHeldAPublicOneAndAFirewallProfileOff() {
    using var ns = new Namespace();
    foreach (var (ip, message) in new[] { ("10.77.0.3", "La direccion ya no pertenece a una conexion activa de esta PC."), ("203.0.113.5", "Selecciona una direccion IPv4 privada de esta PC.") }) {
      var refused = Programs.Run(ns.OwnerLan(home), "{\"ip\":\"" + ip + "\"}");
      Assert.Equal(1, refused.Code);
      Assert.Equal("{\"state\":\"error\",\"error\":\"" + message + "\"}", refused.Lines.Single());
    }
    Directory.CreateDirectory(Path.Combine(home, ".local/share/WindowsStandIn"));
    // Seeding the rules file with an "off" list makes the firewall check fail before any rule is
    // added.
    File.WriteAllText(Path.Combine(home, ".local/share/WindowsStandIn/firewall.json"), "{\"off\":[2]}");
    var off = Programs.Run(ns.OwnerLan(home), "{\"ip\":\"10.77.0.2\"}");
    Assert.Equal(1, off.Code);
    // Only this refusal carries the "error: " prefix inside its message.
    Assert.Equal("{\"state\":\"error\",\"error\":\"error: Activa el Firewall de Windows antes de abrir el editor privado.\"}", off.Lines.Single());
    Assert.Empty(Rules(home));
  }

  [Fact]
  public void GuardLanRefusesABadPipeName() {
    // The suffix after the underscore is not hex, so the name is refused with no rule created.
    Assert.Equal(1, Run(home, "--guard-lan PrintStudioLan_nothex").Code);
    Assert.Empty(Rules(home));
  }

  [Fact]
  public void GuardReportsTheMissingWiFiDirectInterfaceAndLeavesNoRule() {
    var name = "PrintStudioGuard_" + Guid.NewGuid().ToString("N");
    // The server pipe must exist before the child starts, because the child connects to it.
    using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut);
    using var process = Process.Start(Start(home, "mono", LocalAccess + " --guard " + name));
    // This blocks until the child connects; the report is the first line it writes.
    pipe.WaitForConnection();
    Assert.StartsWith("No se pudo identificar interfaces para la proteccion: ", new StreamReader(pipe).ReadLine());
    Assert.True(process.WaitForExit(30000));
    Assert.Equal(1, process.ExitCode);
    // Only "Recepcion local" rules are checked, since other names may remain in the file.
    Assert.DoesNotContain(Rules(home), r => r.GetProperty("Name").GetString().StartsWith("Print Studio Pro - Recepcion local "));
    // Refused before it waits for the pipe, which would take 15 seconds.
    var clock = Stopwatch.StartNew();
    // This keeps the prefix but upper-cases the hex suffix, so for example
    // "PrintStudioGuard_ab12…" becomes "PrintStudioGuard_AB12…"; only lowercase hex passes.
    Assert.Equal(1, Run(home, "--guard " + name.ToUpperInvariant().Replace("PRINTSTUDIOGUARD", "PrintStudioGuard")).Code);
    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
  }
}

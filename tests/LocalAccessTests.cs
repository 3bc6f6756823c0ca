/*
 * LocalAccess.exe's jobs, each run as the main program runs it: one JSON line in, JSON lines and
 * the exit code out.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using static Programs;

public class LocalAccessTests {
  readonly string home = NewHome();
  const string Valid = "{\"ssid\":\"ññññññññññññññññ\",\"password\":\"abc 1234\"}";

  [Fact]
  public void ValidateAccessAcceptsAValidLineAndRefusesEachBoundary() {
    var valid = Run(home, "--validate-access", Valid);
    Assert.Equal(0, valid.Code);
    Assert.Equal("{\"valid\":true}", valid.Lines.Single());
    Assert.Equal(0, Run(home, "--validate-access", "{\"ssid\":\"Tienda\",\"password\":\"" + new string('x', 63) + "\"}").Code);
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
    var expected = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
      .ToDictionary(n => n.Name, n => string.Join(",", n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address)));
    var adapters = status.GetProperty("adapters").EnumerateArray()
      .ToDictionary(a => a.GetProperty("name").GetString(), a => string.Join(",", a.GetProperty("addresses").EnumerateArray().Select(x => x.GetProperty("ip").GetString())));
    Assert.Equal(expected.OrderBy(e => e.Key), adapters.OrderBy(e => e.Key));
    var hotspot = status.GetProperty("windowsHotspot");
    Assert.Equal(("Off", Environment.MachineName), (hotspot.GetProperty("state").GetString(), hotspot.GetProperty("ssid").GetString()));
    Assert.Equal(System.Text.Json.JsonValueKind.Null, hotspot.GetProperty("password").ValueKind);
  }

  [Fact]
  public void WindowsAccessPrintsTheSameHotspotOnEveryRun() {
    var first = Run(home, "--windows-access");
    Assert.Equal(0, first.Code);
    var hotspot = Json(first.Lines.Single());
    Assert.Equal(("Off", Environment.MachineName), (hotspot.GetProperty("state").GetString(), hotspot.GetProperty("ssid").GetString()));
    Assert.Matches("^[\\x21-\\x7e]{8,63}$", hotspot.GetProperty("password").GetString());
    Assert.Equal(first.Lines, Run(home, "--windows-access").Lines);
  }

  [Fact]
  public void CheckFirewallIsNotReadyWithoutAWiFiDirectAdapter() {
    Assert.Equal(2, Run(home, "--check-firewall").Code);
  }

  [Fact]
  public void ServingStopsForWantOfAWiFiDirectAdapterOrOnABadAccessLine() {
    var serve = Run(home, "", Valid, "status", "stop");
    Assert.Equal(1, serve.Code);
    Assert.StartsWith("No se pudo leer acceso: No se encontro la interfaz Wi-Fi Direct.", Json(serve.Lines.Single()).GetProperty("error").GetString());
    var refused = Run(home, "", "{\"ssid\":\"\",\"password\":\"abc 1234\"}");
    Assert.Equal(1, refused.Code);
    Assert.StartsWith("No se pudo leer acceso: Revisa el nombre de la red", Json(refused.Lines.Single()).GetProperty("error").GetString());
  }
}

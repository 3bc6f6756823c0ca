/*
 * Reports the machine's local-reception status as JSON lines on standard output and looks up
 * firewall rules by name. Emit reads the shared static fields (state, error, phase, publisher,
 * peers, ownerOpen), adds the adapter list from Adapters and, on request, Windows hotspot data,
 * and prints one serialized line under Gate. Policy creates the Windows Firewall COM policy
 * object, and FindRule queries it by rule name through dynamic binding.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Windows.Networking.Connectivity;

internal static partial class LocalAccess {
  const string RulePrefix = "Print Studio Pro - Recepcion local ";
  /// <summary>
  /// The match is a case-insensitive substring search on the adapter description, not on its type
  /// or name.
  /// </summary>
  static bool Direct(NetworkInterface n) {
    return n.Description.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) >= 0;
  }
  static object[] Adapters() {
    return NetworkInterface.GetAllNetworkInterfaces()
      .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
      .Select(n => (object)new {
        // A Wi-Fi Direct adapter reporting Wireless80211 yields direct and wifi true but lan
        // false, because lan excludes Direct adapters.
        id = n.Id, name = n.Name, description = n.Description, direct = Direct(n),
        wifi = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
        lan = !Direct(n) && (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
          n.NetworkInterfaceType == NetworkInterfaceType.Ethernet),
        gateway = n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
        up = n.OperationalStatus == OperationalStatus.Up,
        addresses = n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254.")).Select(a => new { ip = a.Address.ToString(), mask = a.IPv4Mask.ToString() }).ToArray()
      }).ToArray();
  }
  static object WindowsHotspot(bool includePassword = false) {
    try {
      // Uses the internet profile first, otherwise the first profile that has a network adapter.
      var profile = NetworkInformation.GetInternetConnectionProfile()
        ?? NetworkInformation.GetConnectionProfiles().FirstOrDefault(p => p.NetworkAdapter != null);
      if (profile == null) return new { state = "Unknown", ssid = "", password = (string)null, error = "Windows no devolvio un perfil para consultar su zona de cobertura." };
      var manager = Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
      var config = manager.GetCurrentAccessPointConfiguration();
      // Emit calls this without arguments, so the passphrase never appears in emitted lines.
      return new { state = manager.TetheringOperationalState.ToString(), ssid = config.Ssid, password = includePassword ? config.Passphrase : null, error = "" };
    } catch (Exception e) { return new { state = "Unknown", ssid = "", password = (string)null, error = e.Message }; }
  }
  static void Emit(bool includeWindows = false) {
    // Holding Gate keeps each JSON line whole when Emit runs from several threads.
    lock (Gate) {
      Console.WriteLine(Json.Serialize(new {
        state, error,
        ssid = publisher == null ? "" : publisher.Advertisement.LegacySettings.Ssid,
        phase, clients = peers.Count, ownerOpen,
        adapters = Adapters(),
        windowsHotspot = includeWindows ? WindowsHotspot() : null
      }));
    }
  }
  static string[] DirectInterfaces() {
    // Sorting by name gives a stable order between calls.
    return NetworkInterface.GetAllNetworkInterfaces().Where(Direct).OrderBy(n => n.Name).Select(n => n.Name).ToArray();
  }
  static dynamic Policy() {
    return Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FwPolicy2");
  }
  static dynamic FindRule(dynamic policy, string name) {
    try { return policy.Rules.Item(name); }
    catch (Exception e) { if (e.HResult == unchecked((int)0x80070002)) return null; throw; }
  }
}

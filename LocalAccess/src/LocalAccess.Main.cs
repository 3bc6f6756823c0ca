/*
 * Runs a Wi-Fi Direct group owner that ordinary Wi-Fi clients can join with an SSID and
 * passphrase, and picks a mode from the command-line arguments: LAN handoff, probe, firewall
 * check, Windows access report, access validation, guard child, or the default serving loop. The
 * serving loop reads one JSON line of settings and creates a FirewallGuard. It advertises only
 * after FirewallReady passes, then obeys stdin commands until it reads stop or input ends.
 * Callbacks for connection requests, peer status and publisher status run on other threads and
 * update peers, state and error under Gate before calling Emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using Windows.Devices.WiFiDirect;
using Windows.Foundation;

internal static partial class LocalAccess
{
    /// <summary>
    /// Taken by the callbacks and by final cleanup around peers, state and error, because Windows
    /// Runtime events arrive on threads other than Main's.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static WiFiDirectAdvertisementPublisher publisher;
    private static WiFiDirectConnectionListener listener;
    private static readonly List<WiFiDirectDevice> peers = new List<WiFiDirectDevice>();
    /// <summary>
    /// Reported through Emit; the values used are iniciando, autorizando, disponible, activo, error
    /// and cerrado.
    /// </summary>
    private static string state = "iniciando";
    private static string error = "";
    /// <summary>
    /// Error texts are built as "No se pudo " plus phase, so each step sets phase before it runs,
    /// and a failure names the last step that was entered.
    /// </summary>
    private static string phase = "inicio";
    private static FirewallGuard guard;
    /// <summary>
    /// Changes only after guard.SetOwner returns without throwing, so it follows the last owner
    /// command the guard accepted.
    /// </summary>
    private static bool ownerOpen;
    /// <summary>
    /// Uses late-bound HNetCfg.HNetShare COM calls to return true when any connection whose GUID
    /// matches an interface accepted by Direct has sharing enabled. Braces are trimmed on both
    /// sides and the comparison ignores case, so the two GUID forms match.
    /// </summary>
    private static bool SharingEnabled()
    {
        dynamic manager = Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.HNetShare");
        var direct = new HashSet<string>(NetworkInterface.GetAllNetworkInterfaces().Where(Direct).Select(n => n.Id.Trim('{', '}')), StringComparer.OrdinalIgnoreCase);
        foreach (var connection in manager.EnumEveryConnection)
        {
            var properties = manager.NetConnectionProps[connection];
            if (direct.Contains(((string)properties.Guid).Trim('{', '}')))
            {
                var config = manager.INetSharingConfigurationForINetConnection[connection];
                if (config.SharingEnabled) return true;
            }
        }
        return false;
    }
    private sealed partial class FirewallGuard : IDisposable
    {
        System.IO.Pipes.NamedPipeServerStream pipe;
        System.Diagnostics.Process child;
        System.IO.StreamWriter writer;
        System.IO.StreamReader reader;
    }
    /// <summary>
    /// Returns 0 after a stop line or the end of the pipe, and 1 for a bad name, an unknown command
    /// or any failure. A name must be the fixed prefix plus exactly 32 lowercase hex digits, so an
    /// uppercase digit is rejected before any connection is made.
    /// </summary>
    private static int RunGuard(string name)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^PrintStudioGuard_[a-f0-9]{32}$")) return 1;
        using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.InOut))
        {
            // A timeout throws before the inner try, so no error line is written and
            // RemoveFirewall does not run here; the exception reaches Main's handler.
            pipe.Connect(15000);
            // No byte-order mark goes before the first line. AutoFlush sends each reply as soon as
            // it is written, which a line-by-line reader on the other end needs.
            var writer = new System.IO.StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            try
            {
                phase = "comprobar Internet compartido";
                // This check comes before InstallFirewall, so no firewall change is made while
                // sharing is on.
                if (SharingEnabled()) throw new InvalidOperationException("Windows tiene Internet compartido en la interfaz de envios. Apaga su zona de cobertura y desactiva compartir esa conexion; luego vuelve a Activar red y recibir. No se cambio tu red privada.");
                InstallFirewall();
                var reader = new System.IO.StreamReader(pipe, System.Text.Encoding.UTF8);
                string line;
                // ready is sent only after the sharing check and the firewall install succeed.
                // Each later owner-on or owner-off gets an updated reply, and any other line ends
                // the guard with an error line.
                writer.WriteLine("ready");
                while ((line = reader.ReadLine()) != null && line != "stop")
                {
                    if (line != "owner-on" && line != "owner-off") throw new InvalidOperationException("Comando de proteccion invalido.");
                    SetOwnerFirewall(line == "owner-on");
                    writer.WriteLine("updated");
                }
                return 0;
            }
            catch (Exception e)
            {
                // Newlines are replaced so the error stays one pipe line. HResult prints as 8
                // unsigned hex digits, so -1 becomes FFFFFFFF. A write failure, such as a closed
                // pipe, is swallowed.
                try { writer.WriteLine("No se pudo " + phase + ": " + e.Message.Replace('\r', ' ').Replace('\n', ' ') + " (" + e.HResult.ToString("X8") + ")"); }
                catch { }
                return 1;
            }
            finally { RemoveFirewall(); }
        }
    }

    [MTAThread]
    public static int Main(string[] args)
    {
    // Neither console stream adds a byte-order mark; ReadAccess still strips a leading U+FEFF in
    // case the caller sends one.
    Console.OutputEncoding = new System.Text.UTF8Encoding(false);
    Console.InputEncoding = new System.Text.UTF8Encoding(false);
    try
    {
        // Both LAN modes are handed off whole to LanAccess.Run, ahead of every other mode.
        if (args.Length > 0 && (args[0] == "--owner-lan" || args[0] == "--guard-lan")) return LanAccess.Run(args);
        if (args.Length > 0 && args[0] == "--probe")
        {
            // Building a publisher and reading LegacySettings exercises the Wi-Fi Direct API; any
            // exception reaches the catch and gives exit code 1.
            var p = new WiFiDirectAdvertisementPublisher();
            _ = p.Advertisement.LegacySettings;
            phase = "comprobar filtro de interfaces";
            var before = DirectInterfaces();
            // Assigns the interface names to a new rule object, reads them back and sorts them.
            // before must equal the sorted readback element by element, so a dropped or altered
            // name fails the probe.
            if (before.Length>0) { dynamic rule=Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FWRule"); rule.Interfaces=before.Cast<object>().ToArray(); System.Array after=rule.Interfaces; var actual=after.Cast<string>().OrderBy(n=>n).ToArray(); if(!before.SequenceEqual(actual)) throw new InvalidOperationException("Windows no confirmo las interfaces locales de envios."); }
            state = "disponible"; Emit(true); return 0;
        }
        // Exit code 0 means ready and 2 means not ready; an exception gives 1 through the catch.
        if (args.Length == 1 && args[0] == "--check-firewall")
            return FirewallReady() ? 0 : 2;
        if (args.Length == 1 && args[0] == "--windows-access")
        {
            Console.WriteLine(Json.Serialize(WindowsHotspot(true)));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--guard")
            return RunGuard(args[1]);
        // Consumes the same JSON line as the serving mode and prints valid only if ReadAccess does
        // not throw.
        if (args.Length == 1 && args[0] == "--validate-access")
        {
            ReadAccess();
            Console.WriteLine("{\"valid\":true}");
            return 0;
        }
        phase = "leer acceso";
        var access = ReadAccess();
        string ssid = access["ssid"], password = access["password"];
        if (DirectInterfaces().Length==0) throw new InvalidOperationException("No se encontro la interfaz Wi-Fi Direct. Comprueba el controlador Wi-Fi.");
        state = "autorizando"; Emit(false);
        // publisher.Start is reached only after the guard is created and FirewallReady passes.
        guard = new FirewallGuard();
        phase = "preparar receptor Wi-Fi Direct";
        listener = new WiFiDirectConnectionListener();
        // Subscribed before the publisher starts, so requests that arrive early are still handled.
        listener.ConnectionRequested += Connect;

        phase = "configurar red Wi-Fi Direct";
        publisher = new WiFiDirectAdvertisementPublisher();
        // Autonomous group owner mode with legacy settings enabled lets devices without Wi-Fi
        // Direct join with the SSID and passphrase.
        publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
        publisher.Advertisement.LegacySettings.IsEnabled = true;
        publisher.Advertisement.LegacySettings.Ssid = ssid;
        publisher.Advertisement.LegacySettings.Passphrase.Password = password;
        // Only Started, Aborted and Stopped change state; every other status leaves it as it is
        // but still emits. Emit runs outside the lock.
        publisher.StatusChanged += delegate(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs change)
        {
            lock (Gate)
            {
                if (change.Status == WiFiDirectAdvertisementPublisherStatus.Started) state = "activo";
                else if (change.Status == WiFiDirectAdvertisementPublisherStatus.Aborted) { state = "error"; error = "Windows no pudo crear la red de envios (" + change.Error + "). Comprueba el Wi-Fi y que Compartir Internet este apagado."; }
                else if (change.Status == WiFiDirectAdvertisementPublisherStatus.Stopped) state = "cerrado";
            }
            Emit(false);
        };
        if (!FirewallReady()) throw new InvalidOperationException("Falta la proteccion de la red de envios. No se anuncio el acceso Wi-Fi.");
        phase = "encender red Wi-Fi Direct";
        publisher.Start();
        Emit(false);
        string command;
        // Guard liveness is checked only after a line arrives, so a dead guard is noticed at the
        // next command. Unknown commands are ignored.
        while ((command = Console.ReadLine()) != null && command != "stop")
        {
            if (!guard.IsAlive) throw new InvalidOperationException("Se cerro la proteccion de Windows. La red de envios se detuvo.");
            if (command == "status") Emit(false);
            else if (command == "owner-on" || command == "owner-off")
            {
                guard.SetOwner(command == "owner-on");
                ownerOpen = command == "owner-on";
                Emit(false);
            }
        }
        return 0;
    }
    catch (Exception e)
    {
        // Uses the phase in effect when the exception was thrown, e.g. "configurar red Wi-Fi
        // Direct" if the publisher setup failed.
        state = "error";
        error = "No se pudo " + phase + ": " + e.Message + " (" + e.HResult.ToString("X8") + ").";
        Emit(false);
        return 1;
    }
    finally
    {
        // Runs on every exit path. Peers are iterated from a snapshot, since removing handlers and
        // disposing must not change the list mid-loop; they are cleared only after each one is
        // disposed.
        lock (Gate)
        {
            state = "cerrado";
            foreach (var peer in peers.ToArray()) { peer.ConnectionStatusChanged -= PeerChanged; peer.Dispose(); }
            peers.Clear();
            if (publisher != null) publisher.Stop();
            if (listener != null) { listener.ConnectionRequested -= Connect; listener = null; }
            if (guard != null) { guard.Dispose(); guard = null; }
        }
    }
    }

    /// <summary>
    /// Checks the cap of 8 before opening the device and again inside the completion, because other
    /// requests may finish in between. The request is disposed on every path: at the cap, by the
    /// using in the completion, or in the catch.
    /// </summary>
    private static void Connect(WiFiDirectConnectionListener sender, WiFiDirectConnectionRequestedEventArgs args)
    {
        var request = args.GetConnectionRequest();
        try
        {
            lock (Gate) { if (peers.Count>=8) { request.Dispose(); return; } }
            var operation = WiFiDirectDevice.FromIdAsync(request.DeviceInformation.Id);
            operation.Completed = delegate(IAsyncOperation<WiFiDirectDevice> op, AsyncStatus status)
            {
                using (request)
                {
                    // A cancelled or failed open adds no peer and records no error.
                    if (status != AsyncStatus.Completed) return;
                    var device = op.GetResults();
                    if (device == null) return;
                    bool added = false;
                    try
                    {
                        lock (Gate)
                        {
                            var connections = device.GetConnectionEndpointPairs();
                            if (connections.Count == 0 || peers.Count >= 8) { device.Dispose(); return; }
                            device.ConnectionStatusChanged += PeerChanged;
                            peers.Add(device);
                            added = true;
                        }
                        Emit(false);
                    }
                    catch (Exception e)
                    {
                        // Only a device that was never added is disposed here; added devices
                        // belong to peers and are disposed by PeerChanged or by final cleanup.
                        lock (Gate) { if (!added) device.Dispose(); error=e.Message; }
                        Emit(false);
                    }
                }
            };
        }
        catch (Exception e)
        {
            request.Dispose();
            lock (Gate) error = e.Message;
            Emit(false);
        }
    }
    private static void PeerChanged(WiFiDirectDevice device, object ignored)
    {
        // Only a Disconnected status removes and disposes the device; other status changes leave
        // it in peers.
        if (device.ConnectionStatus != WiFiDirectConnectionStatus.Disconnected) return;
        lock (Gate) { peers.Remove(device); device.Dispose(); }
        Emit(false);
    }
    /// <summary>
    /// Reads one line of at most 4096 characters; a missing ssid or password key makes the indexer
    /// throw. ssid must be non-blank, contain no control characters and use at most 32 UTF-8 bytes,
    /// so 16 two-byte letters fill it. password must be 8 to 63 printable ASCII characters, spaces
    /// allowed, so "abc 1234" passes and 64 characters fail.
    /// </summary>
    private static Dictionary<string, string> ReadAccess()
    {
        string json = Console.ReadLine();
        if (string.IsNullOrEmpty(json) || json.Length > 4096) throw new ArgumentException("No se recibio una configuracion de red valida.");
        var values = Json.Deserialize<Dictionary<string, string>>(json.TrimStart('\uFEFF'));
        string ssid = values["ssid"], password = values["password"];
        if (string.IsNullOrWhiteSpace(ssid) || System.Text.Encoding.UTF8.GetByteCount(ssid) > 32
            || ssid.Any(char.IsControl) || !System.Text.RegularExpressions.Regex.IsMatch(password, "^[\\x20-\\x7e]{8,63}$"))
            throw new ArgumentException("Revisa el nombre de la red (hasta 32 bytes) y la clave (8 a 63 caracteres).");
        return values;
    }
}

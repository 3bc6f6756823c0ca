/*
 * Lets other devices on this PC's private IPv4 subnet reach one local port by adding a Windows
 * Firewall rule that lasts for one session. Run reads one JSON line from standard input, validates
 * it, and starts an elevated copy of the same executable with --guard-lan and a fresh pipe name.
 * That copy, Guard, validates the JSON again, creates the rule and checks it, then answers each
 * "status" with "ready" while the network and the rule still match. A "stop", the end of input or
 * any error makes Guard delete the rule in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

internal static class LanAccess
{
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new();
    /// <summary>
    /// Prefix plus the pipe name's 32 hex digits gives each session its own rule name, so each
    /// session removes only its own rule.
    /// </summary>
    private const string Prefix = "Print Studio Pro - Editor privado LAN ";
    private sealed class Target
    {
        /// <summary>
        /// Scope holds the subnet as "network-broadcast" for the rule's remote addresses, and Name
        /// is the adapter the rule is bound to.
        /// </summary>
        public string Ip, Id, Name, Scope;
    }
    private static bool Private(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168));
    }
    private static Target Validate(string data)
    {
        // The 4096 cap matches Run's pipe buffers, and a leading byte order mark is removed before
        // parsing.
        if (data == null || data.Length > 4096) throw new InvalidOperationException("Configuracion privada invalida.");
        var values = Json.Deserialize<Dictionary<string, string>>(data.TrimStart('\uFEFF'));
        if (!values.ContainsKey("ip") || !IPAddress.TryParse(values["ip"], out var ip) || !Private(ip))
            throw new InvalidOperationException("Selecciona una direccion IPv4 privada de esta PC.");
        // An adapter counts only if it is up, is Wi-Fi or Ethernet but not Wi-Fi Direct, and holds
        // the address now; an optional "id" narrows the search to one adapter.
        var matches = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up
            && (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            && n.Description.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) < 0
            && (!values.ContainsKey("id") || n.Id == values["id"])
            && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(ip))).ToArray();
        // No match means the address is gone, and several matches leave the adapter ambiguous, so
        // both cases are refused.
        if (matches.Length != 1) throw new InvalidOperationException("La direccion ya no pertenece a una conexion activa de esta PC.");
        var found = matches[0];
        var address = found.GetIPProperties().UnicastAddresses.First(a => a.Address.Equals(ip));
        var ipBytes = ip.GetAddressBytes();
        var maskBytes = address.IPv4Mask.GetAddressBytes();
        if (maskBytes.Length != 4) throw new InvalidOperationException("Windows no devolvio la mascara de esta red.");
        var ended = false;
        foreach (var maskByte in maskBytes) for (var bit = 7; bit >= 0; bit--)
        {
            bool on = (maskByte & (1 << bit)) != 0;
            if (ended && on) throw new InvalidOperationException("La mascara de esta red no es valida.");
            if (!on) ended = true;
        }
        var network = new byte[4];
        var broadcast = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            network[i] = (byte)(ipBytes[i] & maskBytes[i]);
            broadcast[i] = (byte)(network[i] | (255 - maskBytes[i]));
        }
        if (!Private(new IPAddress(network)) || !Private(new IPAddress(broadcast)))
            throw new InvalidOperationException("La subred debe quedar dentro de una red privada.");
        var scope = new IPAddress(network) + "-" + new IPAddress(broadcast);
        return new Target { Ip = ip.ToString(), Id = found.Id, Name = found.Name, Scope = scope };
    }
    private static dynamic Policy()
    {
        return Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FwPolicy2");
    }
    private static void RequireFirewallEnabled(dynamic policy)
    {
        // All of the profile values 1, 2 and 4 must report the firewall on, both at creation and
        // at every status check.
        foreach (int profile in new[] { 1, 2, 4 })
            if (!policy.FirewallEnabled[profile]) throw new InvalidOperationException("Activa el Firewall de Windows antes de abrir el editor privado.");
    }
    private static bool Ready(dynamic policy, string name, Target target)
    {
        RequireFirewallEnabled(policy);
        // The rule is read back by name and every field set in Guard is compared, so an edited or
        // disabled rule is not ready.
        var rule = policy.Rules.Item(name);
        string addresses = rule.LocalAddresses;
        bool exact = rule.Enabled
            && rule.Protocol == 6
            && rule.LocalPorts == "8767"
            && (addresses == target.Ip || addresses == target.Ip + "/255.255.255.255" || addresses == target.Ip + "/32")
            && rule.RemoteAddresses == target.Scope
            && rule.Profiles == Int32.MaxValue
            && rule.Direction == 1
            && rule.Action == 1;
        return exact && ((Array)rule.Interfaces).Cast<string>().SequenceEqual(new[] { target.Name });
    }
    private static int Guard(string pipeName)
    {
        // Names that do not have the form Run generates return 1 before any firewall change.
        if (!Regex.IsMatch(pipeName, "^PrintStudioLan_[a-f0-9]{32}$")) return 1;
        var name = Prefix + pipeName.Substring("PrintStudioLan_".Length);
        dynamic policy = Policy();
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        // If Run's pipe does not appear within 15 seconds, this throws before the try block, while
        // no rule exists yet.
        pipe.Connect(15000);
        var writer = new System.IO.StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        var reader = new System.IO.StreamReader(pipe, System.Text.Encoding.UTF8);
        try
        {
            // The elevated side repeats validation instead of relying on Run's check.
            var data = reader.ReadLine(); var target = Validate(data);
            RequireFirewallEnabled(policy);
            dynamic rule = Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FWRule");
            rule.Name = name;
            rule.Description = "Editor privado HTTPS: una interfaz y direccion de esta PC, solo su subred. No modifica el router ni comparte Internet.";
            rule.Grouping = "Print Studio Pro - Editor privado LAN";
            rule.Protocol = 6;
            rule.LocalPorts = "8767";
            rule.LocalAddresses = target.Ip;
            rule.RemoteAddresses = target.Scope;
            rule.Interfaces = new object[] { target.Name };
            rule.Profiles = Int32.MaxValue;
            rule.Direction = 1;
            rule.Action = 1;
            rule.Enabled = true;
            policy.Rules.Add(rule);
            // The rule is confirmed before "ready" is sent; a failed check throws, and the finally
            // block deletes the rule.
            if (!Ready(policy, name, target)) throw new InvalidOperationException("Windows no confirmo el permiso privado limitado.");
            writer.WriteLine("ready");
            string command;
            while ((command = reader.ReadLine()) != null && command != "stop")
            {
                if (command != "status") throw new InvalidOperationException("Comando privado invalido.");
                // Each status validates the original data again, so a lost address, a renamed
                // adapter or a changed subnet ends the session.
                var current = Validate(data);
                if (current.Name != target.Name || current.Scope != target.Scope || !Ready(policy, name, target))
                    throw new InvalidOperationException("La red o su permiso privado cambio.");
                writer.WriteLine("ready");
            }
            return 0;
        }
        catch (Exception error)
        {
            // Run's wait step shows this line as its error message; a broken pipe is ignored here.
            try { writer.WriteLine("error: " + error.Message.Replace('\r', ' ').Replace('\n', ' ')); } catch { }
            return 1;
        }
        finally
        {
            // Removal runs after a stop, an error or a closed pipe alike.
            try { policy.Rules.Remove(name); } catch { }
        }
    }
    public static int Run(string[] args)
    {
        if (args.Length == 2 && args[0] == "--guard-lan") return Guard(args[1]);
        var data = Console.ReadLine();
        try { Validate(data); } catch (Exception error) { Console.WriteLine(Json.Serialize(new { state = "error", error = error.Message })); return 1; }
        var pipeName = "PrintStudioLan_" + Guid.NewGuid().ToString("N");
        var access = Environment.OSVersion.Platform == PlatformID.Win32NT ? new PipeSecurity() : null;
        // Only the current user and the Administrators group can open the pipe, and that is enough
        // for the elevated copy.
        access?.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
        access?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        Process process = null;
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, access);
        System.IO.StreamWriter writer = null;
        try
        {
            process = Process.Start(new ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly().Location, "--guard-lan " + pipeName)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            });
            var pending = pipe.BeginWaitForConnection(null, null);
            // The elevated copy has 45 seconds to connect, which includes the time the user takes
            // at the elevation prompt.
            if (!pending.AsyncWaitHandle.WaitOne(45000)) throw new InvalidOperationException("No se confirmo el permiso de Windows para el editor privado.");
            pipe.EndWaitForConnection(pending);
            writer = new System.IO.StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            var reader = new System.IO.StreamReader(pipe, System.Text.Encoding.UTF8);
            writer.WriteLine(data);
            // Waits up to 15 seconds for one reply; any other reply, such as the guard's "error:
            // ..." line, becomes the exception message.
            Action wait = () => {
                var read = reader.ReadLineAsync(); if (!read.Wait(15000) || read.Result != "ready") throw new InvalidOperationException(read.IsCompleted ? read.Result : "Windows no confirmo el permiso privado.");
            };
            wait();
            Console.WriteLine(Json.Serialize(new { state = "activo" }));
            string command;
            while ((command = Console.ReadLine()) != null && command != "stop")
            {
                // The session fails on any command other than "status", or if the guard process
                // has already exited.
                if (command != "status" || process.HasExited) throw new InvalidOperationException("La proteccion privada se cerro.");
                writer.WriteLine("status"); wait(); Console.WriteLine(Json.Serialize(new { state = "activo" }));
            }
            return 0;
        }
        catch (Exception error) { Console.WriteLine(Json.Serialize(new { state = "error", error = error.Message })); return 1; }
        finally
        {
            // Sending "stop" and disposing the pipe both end the guard's loop so it deletes the
            // rule; the guard then has up to 5 seconds to exit.
            try { if (writer != null) writer.WriteLine("stop"); } catch { }
            pipe.Dispose();
            if (process != null) { try { process.WaitForExit(5000); } catch { } process.Dispose(); }
        }
    }
}

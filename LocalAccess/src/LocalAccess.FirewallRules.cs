/*
 * Installs and removes inbound Windows Firewall rules tied to the interfaces DirectInterfaces
 * returns. InstallFirewall clears old rules by name, requires the firewall on for profiles 1, 2
 * and 4, adds one allow rule and two block rules, then checks them with FirewallReady.
 * RemoveFirewall deletes the same names.
 */
using System;
using System.Linq;

internal static partial class LocalAccess
{
    static void InstallFirewall()
    {
        phase = "identificar interfaces para la proteccion";
        string[] interfaces = DirectInterfaces();
        // With no interfaces the rules would have nothing to bind to, so install stops before the
        // policy is touched.
        if (interfaces.Length == 0) throw new InvalidOperationException("Windows no expone una interfaz Wi-Fi Direct. Comprueba el controlador Wi-Fi.");

        dynamic policy = Policy();
        // Removal failures are ignored so a rule that is absent never stops the install; this name
        // is cleared but not recreated.
        try { policy.Rules.Remove(RulePrefix + "Editor privado"); }
        catch { }
        foreach (int profile in new[] { 1, 2, 4 })
            if (!(bool)policy.FirewallEnabled[profile]) throw new InvalidOperationException("Activa el Firewall de Windows antes de recibir archivos.");

        string[] flows = { "Entrada", "Otros TCP", "Otros UDP" };
        foreach (string flow in flows)
        {
            phase = "configurar proteccion " + flow;
            string name = RulePrefix + flow;
            // Removing by name first makes a reinstall replace each rule rather than add a
            // duplicate.
            try { policy.Rules.Remove(name); }
            catch { }
            dynamic rule = Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FWRule");
            rule.Name = name;
            rule.Description = "Solo en la direccion de la red de envios de Print Studio. No cambia el router ni comparte Internet.";
            rule.Grouping = "Print Studio Pro - Recepcion local";
            rule.Protocol = flow == "Otros UDP" ? 17 : 6;
            // The TCP block ranges skip 8766 so the allowed port stays open; the UDP ranges leave
            // only port 67 unmatched.
            rule.LocalPorts = flow == "Entrada" ? "8766" : (flow == "Otros TCP" ? "1-8765,8767-65535" : "1-66,68-65535");
            rule.LocalAddresses = "*";
            phase = "limitar interfaces de " + flow;
            rule.Interfaces = interfaces.Cast<object>().ToArray();
            rule.RemoteAddresses = flow == "Entrada" ? "LocalSubnet" : "*";
            rule.Direction = 1; // NET_FW_RULE_DIR_IN
            rule.Action = flow == "Entrada" ? 1 : 0; // NET_FW_ACTION_ALLOW for the receiving port, NET_FW_ACTION_BLOCK otherwise
            // int.MaxValue sets every profile bit, so the rules hold whichever profile the link
            // gets.
            rule.Profiles = int.MaxValue;
            rule.Enabled = true;
            phase = "registrar proteccion " + flow;
            policy.Rules.Add(rule);
        }
        phase = "comprobar proteccion registrada";
        // Rules added before a failure are not rolled back.
        if (!FirewallReady()) throw new InvalidOperationException("No se confirmaron las reglas de proteccion.");
    }

    static void RemoveFirewall()
    {
        dynamic policy = Policy();
        // Each removal runs in its own try, so one failure does not skip the rest.
        foreach (string suffix in new[] { "Entrada", "Otros TCP", "Otros UDP", "Editor privado" })
            try { policy.Rules.Remove(RulePrefix + suffix); }
            catch { }
    }
}

/*
 * Reads the firewall policy through dynamic calls and returns true only if the firewall is on for
 * every profile and each expected rule matches exact settings. Each rule must also be bound to
 * exactly the direct interface list. A failed check or a failed lookup gives false.
 */
using System;
using System.Linq;

internal static partial class LocalAccess
{
    private static bool FirewallReady()
    {
        string[] interfaces = DirectInterfaces();
        // With no direct interfaces the rules could not be bound to any, so the check fails at
        // once.
        if (interfaces.Length == 0) return false;
        dynamic policy = Policy();
        bool editorOpen = false;
        dynamic rule = FindRule(policy, RulePrefix + "Editor privado");
        if (rule != null)
        {
            // Protocol 6 is TCP, direction 1 is inbound, action 1 is allow, and int.MaxValue
            // covers every profile.
            if (!rule.Enabled || rule.Protocol != 6 || rule.LocalPorts != "8767" || rule.Direction != 1 || rule.Action != 1 || rule.Profiles != int.MaxValue || rule.LocalAddresses != "*" || rule.RemoteAddresses != "LocalSubnet") return false;
            // Sorting makes the comparison ignore the order the firewall reports names in.
            string[] actual = ((Array)rule.Interfaces).Cast<string>().OrderBy(n => n).ToArray();
            if (!interfaces.SequenceEqual(actual)) return false;
            editorOpen = true;
        }
        // Profile values 1, 2 and 4 must each report the firewall on.
        foreach (int profile in new[] { 1, 2, 4 })
            if (!(bool)policy.FirewallEnabled[profile]) return false;
        foreach (string id in new[] { "Entrada", "Otros TCP", "Otros UDP" })
        {
            try
            {
                // When no rule has this name the lookup throws, and the catch turns that into
                // false.
                dynamic candidate = policy.Rules.Item(RulePrefix + id);
                int action = id == "Entrada" ? 1 : 0;
                int protocol = id == "Otros UDP" ? 17 : 6;
                // The editor rule's port 8767 is left out of the TCP block range only when that
                // rule exists; otherwise only 8766 is left out.
                string ports = id == "Entrada" ? "8766" : id == "Otros TCP" ? (editorOpen ? "1-8765,8768-65535" : "1-8765,8767-65535") : "1-66,68-65535";
                if (!candidate.Enabled || candidate.LocalAddresses != "*" || candidate.Direction != 1 || candidate.Action != action || candidate.Protocol != protocol || candidate.LocalPorts != ports || candidate.Profiles != int.MaxValue) return false;
                string[] actual = ((Array)candidate.Interfaces).Cast<string>().OrderBy(n => n).ToArray();
                if (!interfaces.SequenceEqual(actual)) return false;
            }
            catch { return false; }
        }
        return true;
    }
}

/*
 * Toggles inbound access to TCP port 8767 by adding or removing its own allow rule and changing
 * the port ranges of a separate blocking rule. It then rechecks readiness and restores the closed
 * layout on any error.
 */
using System;
using System.Linq;

internal static partial class LocalAccess
{
    static void SetOwnerFirewall(bool enabled)
    {
        dynamic policy = Policy();
        try
        {
            // A failure here still reaches the catch, which writes the closed layout.
            if (!FirewallReady()) throw new InvalidOperationException("No se confirmo la proteccion de la red de envios.");
            if (enabled)
            {
                // Removing by name first makes a repeated owner-on replace the rule rather than add a
                // duplicate.
                try { policy.Rules.Remove(RulePrefix + "Editor privado"); } catch { }
                dynamic allow = Microsoft.VisualBasic.Interaction.CreateObject("HNetCfg.FWRule");
                // Protocol 6 is TCP. Direction 1 and action 1 mean inbound and allow, and
                // Int32.MaxValue covers every profile.
                allow.Name = RulePrefix + "Editor privado"; allow.Description = "Editor HTTPS local, con vinculacion aprobada en la PC."; allow.Grouping = "Print Studio Pro - Recepcion local"; allow.Protocol = 6; allow.LocalPorts = "8767"; allow.LocalAddresses = "*"; allow.RemoteAddresses = "LocalSubnet"; allow.Interfaces = DirectInterfaces().Cast<object>().ToArray(); allow.Direction = 1; allow.Profiles = Int32.MaxValue; allow.Action = 1; allow.Enabled = true; policy.Rules.Add(allow);
                // The blocking rule now skips ports 8766 and 8767; the closed layout skips only
                // 8766.
                policy.Rules.Item(RulePrefix + "Otros TCP").LocalPorts = "1-8765,8768-65535";
            }
            else { policy.Rules.Item(RulePrefix + "Otros TCP").LocalPorts = "1-8765,8767-65535"; try { policy.Rules.Remove(RulePrefix + "Editor privado"); } catch { } }
            if (!FirewallReady()) throw new InvalidOperationException("No se confirmo el permiso del editor privado.");
        }
        catch
        {
            // Each rollback step is guarded on its own, so one failing does not stop the other
            // before the rethrow.
            try { policy.Rules.Item(RulePrefix + "Otros TCP").LocalPorts = "1-8765,8767-65535"; }
            catch { }
            try { policy.Rules.Remove(RulePrefix + "Editor privado"); } catch { }
            throw;
        }
    }
}

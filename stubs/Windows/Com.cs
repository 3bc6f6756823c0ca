/*
 * Stand-in for the Windows COM objects that the programs create by ProgId: Windows Firewall
 * (HNetCfg.FwPolicy2, HNetCfg.FWRule), Internet sharing (HNetCfg.HNetShare) and the shell's
 * shortcuts (WScript.Shell). The firewall's rules, the profiles turned off and the connections
 * that share Internet live in one state file under the user's local application data, so that
 * every process sees the same: {"off":[profile, ...],"sharing":[interface id, ...],"rules":[...]}.
 * Profiles 1, 2 and 4 are on, and sharing off, unless the file says otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace HNetCfg {
  static class State {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string File { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsStandIn", "firewall.json"); } }
    internal static Dictionary<string, object> Load() {
      return System.IO.File.Exists(File) ? Json.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, object>();
    }
    internal static IEnumerable<object> List(Dictionary<string, object> state, string key) {
      object list; return state.TryGetValue(key, out list) ? ((IEnumerable)list).Cast<object>() : new object[0];
    }
    internal static void Save(Dictionary<string, object> state) {
      Directory.CreateDirectory(Path.GetDirectoryName(File));
      System.IO.File.WriteAllText(File, Json.Serialize(state));
    }
  }

  [ProgId("HNetCfg.FwPolicy2")]
  public class FwPolicy2 {
    public Dictionary<int, bool> FirewallEnabled {
      get { var off = State.List(State.Load(), "off").Select(Convert.ToInt32).ToArray(); return new[] { 1, 2, 4 }.ToDictionary(p => p, p => !off.Contains(p)); }
    }
    public FwRules Rules { get { return new FwRules(); } }
  }

  // The rules as the state file holds them when the collection is asked for; each change saves them.
  public class FwRules {
    readonly Dictionary<string, object> state = State.Load();
    readonly List<FWRule> rules;
    internal FwRules() { rules = State.List(state, "rules").Select(r => new FWRule { Values = (Dictionary<string, object>)r, Owner = this }).ToList(); }
    public FWRule Item(string name) {
      var rule = rules.FirstOrDefault(r => r.Name == name);
      if (rule == null) throw new COMException("No se encontro la regla " + name + ".", unchecked((int)0x80070002));
      return rule;
    }
    public void Add(FWRule rule) { rule.Owner = this; rules.Add(rule); Save(); }
    public void Remove(string name) { rules.RemoveAll(r => r.Name == name); Save(); }
    internal void Save() { state["rules"] = rules.Select(r => r.Values).ToArray(); State.Save(state); }
  }

  // A rule keeps its settings by name; once added, setting one saves the firewall's rules.
  [ProgId("HNetCfg.FWRule")]
  public class FWRule {
    internal Dictionary<string, object> Values = new Dictionary<string, object>();
    internal FwRules Owner;
    object Get(string key) { object value; return Values.TryGetValue(key, out value) ? value : null; }
    void Set(string key, object value) { Values[key] = value; if (Owner != null) Owner.Save(); }
    public string Name { get { return (string)Get("Name"); } set { Set("Name", value); } }
    public string Description { get { return (string)Get("Description"); } set { Set("Description", value); } }
    public string Grouping { get { return (string)Get("Grouping"); } set { Set("Grouping", value); } }
    public string LocalPorts { get { return (string)Get("LocalPorts"); } set { Set("LocalPorts", value); } }
    public string LocalAddresses { get { return (string)Get("LocalAddresses"); } set { Set("LocalAddresses", value); } }
    public string RemoteAddresses { get { return (string)Get("RemoteAddresses"); } set { Set("RemoteAddresses", value); } }
    public object Interfaces { get { return ((IEnumerable)Get("Interfaces") ?? new object[0]).Cast<object>().ToArray(); } set { Set("Interfaces", value); } }
    public int Protocol { get { return Convert.ToInt32(Get("Protocol")); } set { Set("Protocol", value); } }
    public int Direction { get { return Convert.ToInt32(Get("Direction")); } set { Set("Direction", value); } }
    public int Action { get { return Convert.ToInt32(Get("Action")); } set { Set("Action", value); } }
    public int Profiles { get { return Convert.ToInt32(Get("Profiles")); } set { Set("Profiles", value); } }
    public bool Enabled { get { return Convert.ToBoolean(Get("Enabled")); } set { Set("Enabled", value); } }
  }

  // One connection a network interface of this machine; it is its own properties and sharing configuration.
  public class NetConnection { public string Guid; public bool SharingEnabled; }

  [ProgId("HNetCfg.HNetShare")]
  public class HNetShare {
    readonly NetConnection[] connections;
    public HNetShare() {
      var sharing = State.List(State.Load(), "sharing").Cast<string>().ToArray();
      connections = NetworkInterface.GetAllNetworkInterfaces().Select(n => new NetConnection { Guid = n.Id, SharingEnabled = sharing.Contains(n.Id) }).ToArray();
    }
    public IEnumerable EnumEveryConnection { get { return connections; } }
    public Dictionary<object, NetConnection> NetConnectionProps { get { return connections.ToDictionary(c => (object)c); } }
    public Dictionary<object, NetConnection> INetSharingConfigurationForINetConnection { get { return NetConnectionProps; } }
  }
}

namespace WScript {
  [ProgId("WScript.Shell")]
  public class Shell {
    public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
  }

  // The link file holds one "key=value" line for each setting; a Windows desktop always exists,
  // so a missing folder is made.
  public class Shortcut {
    public string FullName, TargetPath, WorkingDirectory, IconLocation;
    public void Save() {
      string path = Path.GetFullPath(FullName);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
    }
  }
}

/*
 * Stand-in for the Windows Runtime types that LocalAccess calls, whose .NET Framework contract is
 * not served here: only the types and members the code uses. The Wi-Fi Direct radio is one that no
 * peer joins: Start and Stop report Started and Stopped, and the settings hold what is set. The
 * connection profiles are this machine's up, non-loopback interfaces, the Internet profile the
 * first with an IPv4 gateway. The mobile hotspot is this machine's, off, with an SSID and a
 * passphrase made once and kept in a state file under the user's local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;

namespace Windows.Foundation {
  public enum AsyncStatus { Started, Completed, Canceled, Error }
  public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
  public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
  public interface IAsyncOperation<TResult> {
    AsyncOperationCompletedHandler<TResult> Completed { get; set; }
    TResult GetResults();
    void Close();
  }
  // An operation that has already finished: as in Windows, a handler set afterwards runs at once.
  internal sealed class FinishedOperation<TResult> : IAsyncOperation<TResult> {
    readonly TResult result; AsyncOperationCompletedHandler<TResult> completed;
    internal FinishedOperation(TResult result) { this.result = result; }
    public AsyncOperationCompletedHandler<TResult> Completed {
      get { return completed; }
      set { completed = value; if (value != null) value(this, AsyncStatus.Completed); }
    }
    public TResult GetResults() { return result; }
    public void Close() { }
  }
}

namespace Windows.Devices.Enumeration {
  public sealed class DeviceInformation { public string Id { get; internal set; } }
}

namespace Windows.Networking {
  public sealed class EndpointPair { }
}

namespace Windows.Security.Credentials {
  public sealed class PasswordCredential { public string Password { get; set; } }
}

namespace Windows.Devices.WiFiDirect {
  public enum WiFiDirectAdvertisementPublisherStatus { Created, Started, Stopped, Aborted }
  public enum WiFiDirectError { Success, RadioNotAvailable, ResourceInUse }
  public enum WiFiDirectConnectionStatus { Disconnected, Connected }
  public sealed class WiFiDirectLegacySettings {
    public bool IsEnabled { get; set; }
    public string Ssid { get; set; }
    public PasswordCredential Passphrase { get; } = new PasswordCredential();
  }
  public sealed class WiFiDirectAdvertisement {
    public bool IsAutonomousGroupOwnerEnabled { get; set; }
    public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
  }
  public sealed class WiFiDirectAdvertisementPublisherStatusChangedEventArgs {
    public WiFiDirectAdvertisementPublisherStatus Status { get; internal set; }
    public WiFiDirectError Error { get; internal set; }
  }
  public sealed class WiFiDirectAdvertisementPublisher {
    public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();
    public event TypedEventHandler<WiFiDirectAdvertisementPublisher, WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;
    public void Start() { Report(WiFiDirectAdvertisementPublisherStatus.Started); }
    public void Stop() { Report(WiFiDirectAdvertisementPublisherStatus.Stopped); }
    void Report(WiFiDirectAdvertisementPublisherStatus status) {
      var handler = StatusChanged;
      if (handler != null) handler(this, new WiFiDirectAdvertisementPublisherStatusChangedEventArgs { Status = status });
    }
  }
  // No peer joins this radio, so the listener never raises ConnectionRequested.
  public sealed class WiFiDirectConnectionListener {
#pragma warning disable 67
    public event TypedEventHandler<WiFiDirectConnectionListener, WiFiDirectConnectionRequestedEventArgs> ConnectionRequested;
#pragma warning restore 67
  }
  public sealed class WiFiDirectConnectionRequestedEventArgs {
    internal WiFiDirectConnectionRequest Request;
    public WiFiDirectConnectionRequest GetConnectionRequest() { return Request; }
  }
  public sealed class WiFiDirectConnectionRequest : IDisposable {
    public DeviceInformation DeviceInformation { get; internal set; }
    public void Dispose() { }
  }
  public sealed class WiFiDirectDevice : IDisposable {
    // No device is reachable, so every id opens to null, as Windows answers for an unknown id.
    public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId) { return new FinishedOperation<WiFiDirectDevice>(null); }
    public WiFiDirectConnectionStatus ConnectionStatus { get; internal set; }
#pragma warning disable 67
    public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;
#pragma warning restore 67
    public IReadOnlyList<EndpointPair> GetConnectionEndpointPairs() { return new EndpointPair[0]; }
    public void Dispose() { }
  }
}

namespace Windows.Networking.Connectivity {
  public sealed class NetworkAdapter { internal NetworkInterface Interface; }
  public sealed class ConnectionProfile { public NetworkAdapter NetworkAdapter { get; internal set; } }
  public static class NetworkInformation {
    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() {
      return NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => new ConnectionProfile { NetworkAdapter = new NetworkAdapter { Interface = n } }).ToList();
    }
    public static ConnectionProfile GetInternetConnectionProfile() {
      return GetConnectionProfiles().FirstOrDefault(p => p.NetworkAdapter.Interface.GetIPProperties().GatewayAddresses
        .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
    }
  }
}

namespace Windows.Networking.NetworkOperators {
  public enum TetheringOperationalState { Unknown, On, Off, InTransition }
  public sealed class NetworkOperatorTetheringAccessPointConfiguration {
    public string Ssid { get; set; }
    public string Passphrase { get; set; }
  }
  public sealed class NetworkOperatorTetheringManager {
    public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile) { return new NetworkOperatorTetheringManager(); }
    public TetheringOperationalState TetheringOperationalState { get { return TetheringOperationalState.Off; } }
    public NetworkOperatorTetheringAccessPointConfiguration GetCurrentAccessPointConfiguration() {
      string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsStandIn", "hotspot.txt");
      if (!File.Exists(file)) {
        // Made once: the SSID from the machine name, a passphrase of 8 to 63 printable characters.
        var random = new Random();
        string passphrase = new string(Enumerable.Range(0, random.Next(8, 64)).Select(i => (char)random.Next(0x21, 0x7f)).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllLines(file, new[] { Environment.MachineName, passphrase });
      }
      string[] lines = File.ReadAllLines(file);
      return new NetworkOperatorTetheringAccessPointConfiguration { Ssid = lines[0], Passphrase = lines[1] };
    }
  }
}

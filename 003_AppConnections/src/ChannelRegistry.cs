using System.Collections;

namespace App.Connections {
  /// <summary>The connection's channel table, keyed by the local channel number as text.</summary>
  internal static class ChannelRegistry {
    internal static SshChannel K(Hashtable table, string key) { return (SshChannel)table[key]; }
    internal static void c(Hashtable table, string key, SshChannel channel) { table[key] = channel; }
  }
}

using System.Collections;

namespace App.Connections {
  /// <summary>The connection's channel table, keyed by the local channel number as text.</summary>
  internal static class ChannelRegistry {
    internal static SshChannel Get(Hashtable table, string key) { return (SshChannel)table[key]; }
    internal static void Set(Hashtable table, string key, SshChannel channel) { table[key] = channel; }
  }
}

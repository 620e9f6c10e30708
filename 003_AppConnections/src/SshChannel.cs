using System;
using System.IO;

namespace App.Connections {
  /// <summary>One RFC 4254 channel: local and remote numbers, windows and packet sizes, EOF and close state.</summary>
  internal class SshChannel {
    internal readonly PacketTypeHelper Ow;
    internal readonly string Tp;
    private readonly string id;
    private int local, remote, localWindow, localMax, remoteMax;
    private long remoteWindow;
    internal bool EofSent, CloseSent, Closed;
    private readonly MemoryStream queued = new MemoryStream();

    public SshChannel(PacketTypeHelper owner, string type, string channelId) {
      Ow = owner;
      Tp = type;
      id = channelId;
    }

    /// <summary>Sets the local number, window and maximum packet size.</summary>
    public void U(int number, int window, int maxPacket) { local = number; localWindow = window; localMax = maxPacket; }
    /// <summary>Sets the peer's number, window and maximum packet size.</summary>
    public void h(int number, long window, int maxPacket) { remote = number; remoteWindow = window; remoteMax = maxPacket; }

    public string E() { return id; }
    public int O() { return local; }
    public int n() { return remote; }
    public int G() { return localWindow; }
    public int p() { return localMax; }
    public long H() { return remoteWindow; }
    public int I() { return remoteMax; }
    internal void Gw(int delta) { localWindow += delta; }
    internal void Hw(long delta) { remoteWindow += delta; }

    /// <summary>Uses count bytes of the peer's window.</summary>
    public void R(int count) { remoteWindow -= count; }
    /// <summary>True while data waits in the send queue.</summary>
    public bool R() { return queued.Length > 0; }
    /// <summary>Queues data that could not be sent yet.</summary>
    public void n(byte[] data, int offset, int length) { queued.Write(data, offset, length); }
    /// <summary>Takes all queued data out of the queue.</summary>
    public byte[] d() {
      byte[] r = queued.ToArray();
      queued.SetLength(0);
      return r;
    }

    /// <summary>Sends data on the channel.</summary>
    public void j(byte[] data, int offset, int length) { Ow.SendChannelData(this, data, offset, length); }
    /// <summary>Sends EOF.</summary>
    public void Cd() { Ow.Ce(this); }
    /// <summary>Closes the channel (sends CLOSE once).</summary>
    public void CX() { Ow.VV(this); }
  }
}

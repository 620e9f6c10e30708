using System;
using System.IO;

namespace App.Connections {
  /// <summary>One RFC 4254 channel: local and remote numbers, windows and packet sizes, EOF and close state.</summary>
  internal class SshChannel {
    internal readonly PacketTypeHelper Owner;
    internal readonly string ChannelType;
    private readonly string id;
    private int localNumber, remoteNumber, localWindow, localMaxPacket, remoteMaxPacket;
    private long remoteWindow;
    internal bool EofSent, CloseSent, Closed;
    private readonly MemoryStream queued = new MemoryStream();

    public SshChannel(PacketTypeHelper owner, string type, string channelId) {
      Owner = owner;
      ChannelType = type;
      id = channelId;
    }

    /// <summary>Sets the local number, window and maximum packet size.</summary>
    public void SetLocalParameters(int number, int window, int maxPacket) { localNumber = number; localWindow = window; localMaxPacket = maxPacket; }
    /// <summary>Sets the peer's number, window and maximum packet size.</summary>
    public void SetRemoteParameters(int number, long window, int maxPacket) { remoteNumber = number; remoteWindow = window; remoteMaxPacket = maxPacket; }

    public string GetId() { return id; }
    public int GetLocalNumber() { return localNumber; }
    public int GetRemoteNumber() { return remoteNumber; }
    public int GetLocalWindow() { return localWindow; }
    public int GetLocalMaxPacket() { return localMaxPacket; }
    public long GetRemoteWindow() { return remoteWindow; }
    public int GetRemoteMaxPacket() { return remoteMaxPacket; }
    internal void AddLocalWindow(int delta) { localWindow += delta; }
    internal void AddRemoteWindow(long delta) { remoteWindow += delta; }

    /// <summary>Uses count bytes of the peer's window.</summary>
    public void UseRemoteWindow(int count) { remoteWindow -= count; }
    /// <summary>True while data waits in the send queue.</summary>
    public bool HasQueuedData() { return queued.Length > 0; }
    /// <summary>Queues data that could not be sent yet.</summary>
    public void QueueData(byte[] data, int offset, int length) { queued.Write(data, offset, length); }
    /// <summary>Takes all queued data out of the queue.</summary>
    public byte[] TakeQueuedData() {
      byte[] data = queued.ToArray();
      queued.SetLength(0);
      return data;
    }

    /// <summary>Sends data on the channel.</summary>
    public void SendData(byte[] data, int offset, int length) { Owner.SendChannelData(this, data, offset, length); }
    /// <summary>Sends EOF.</summary>
    public void SendEof() { Owner.SendEof(this); }
    /// <summary>Closes the channel (sends CLOSE once).</summary>
    public void Close() { Owner.SendClose(this); }
  }
}

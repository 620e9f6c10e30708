using System;
using System.Collections;
using System.Net.Sockets;

namespace App.Connections {
  /// <summary>
  /// The SSH host on the TCP host: each accepted socket gets an SshServerConnection, whose
  /// handshake (version exchange, key exchange, authentication) runs on the accepting thread.
  /// What the connections ask or report goes to the event sink.
  /// </summary>
  internal class SshServerHost : ConnectionHost {
    private CertificateEntry hostKey = null;
    private int maxAuthAttempts = 3;
    private string authMethods = "password,publickey";
    private ObjectList authPrompts = new ObjectList();
    protected internal Hashtable channels = Hashtable.Synchronized(new Hashtable());

    public SshServerHost(HostEvents events) : base(events) {}

    /// <summary>The host key: a PEM RSA private key file (password for an encrypted one).</summary>
    public void SetHostKey(string pemFile, string password) {
      hostKey = new CertificateEntry(6, pemFile, password, "*");
      if (!hostKey.HasPrivateKey()) throw new ScpException(1035, "The host key has no private key.");
    }

    public CertificateEntry GetHostKey() { return hostKey; }
    public void SetMaxAuthAttempts(int value) { maxAuthAttempts = value; }
    public void SetAuthMethods(string value) { authMethods = value; }
    /// <summary>Adds a keyboard-interactive prompt.</summary>
    public void AddAuthPrompt(string prompt, bool echo) { authPrompts.Add(new AuthPrompt(prompt, echo)); }

    protected internal override object CreateConnection(Socket socket, string id) {
      return SetUp(new SshServerConnection(this, socket, id));
    }

    protected internal SshServerConnection SetUp(SshServerConnection c) {
      if (hostKey == null) throw new ScpException(1035, "No host key was given.");
      c.SetMaxAuthAttempts(maxAuthAttempts);
      c.SetAllowedAuthMethods(authMethods);
      c.SetPrivateKey(hostKey);
      c.SetServerSide(true);
      c.lp("SSH-2.0-AppConnections_Server");
      return c;
    }

    protected internal override void RunConnection(object connection, string id) {
      SshServerConnection c = (SshServerConnection)connection;
      l(id, 0, "Connected.");
      c.PerformHandshake();
      Pump(c, id);
    }

    /// <summary>The channel with this id, or null.</summary>
    internal SshChannel iM(string channelId) {
      return (SshChannel)channels[channelId];
    }

    // Called by the connections.
    internal string A() { return GetLocalHost(); }
    internal ObjectList pB() { return authPrompts; }
    internal virtual void J(string connectionId, string service, bool[] accept) {
      SshServerConnection c = GetConnection(connectionId) as SshServerConnection;
      if (c != null && service == "ssh-userauth") c.SendExtensionInfo();
      if (events != null) events.FireServiceRequest(connectionId, service, accept);
    }
    internal void F(string connectionId, string user, string service, string method, string credential,
      bool[] success, bool[] partial, string[] methods) {
      if (events != null) events.FireUserAuthRequest(connectionId, user, service, method, credential, success, partial, methods, new string[] { "" });
    }
    internal void b(string connectionId, SshChannel channel) {
      channels[channel.E()] = channel;
      if (events != null) events.FireChannelOpened(connectionId, channel.E());
    }
    internal void gC(string connectionId, SshChannel channel) {
      channels.Remove(channel.E());
      if (events != null) events.FireChannelClosed(connectionId, channel.E());
    }
    internal void e(string connectionId, string channelId, byte[] data) {
      if (events != null) events.FireChannelDataIn(connectionId, channelId, data);
    }
    internal virtual void u(string connectionId, string channelId, string requestType, byte[] packet, bool[] accept) {
      if (events != null) events.FireChannelRequest(connectionId, channelId, requestType, packet, accept);
    }
    internal void e(string connectionId, string channelId, string requestType, byte[] packet) {
      if (events != null) events.FireChannelRequested(connectionId, channelId, requestType, packet);
    }
    internal void gN(string connectionId, string message) {
      if (events != null) events.FireLog(connectionId, message);
    }
    internal virtual void gS(string connectionId, string channelId) {
      if (events != null) events.FireChannelEof(connectionId, channelId);
    }
    internal virtual void a(string connectionId, string channelId, string channelType, byte[] extraData, bool[] accept) {
      if (events != null) events.FireChannelOpenRequest(connectionId, channelId, channelType, extraData, accept);
    }
    internal void y(string connectionId, string address, int[] port, bool[] accept) {
      if (events != null) events.FireTcpipForward(connectionId, address, port, accept);
    }
    internal void d(string connectionId, string address, int port) {
      if (events != null) events.FireCancelForward(connectionId, address, port);
    }
  }
}

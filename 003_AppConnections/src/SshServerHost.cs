/*
 * Sets up and drives server-side SSH connections for a connection host. The host key, attempt
 * limit, method list and keyboard-interactive prompts are stored here, and SetUp copies them onto
 * each connection that CreateConnection builds for an accepted socket. RunConnection then reports
 * the connection, runs its handshake and passes it to Pump on the same thread. The connections
 * call back into the Report, AddChannel and RemoveChannel methods, which forward to the event sink
 * when one is set. The shared channels table lets any thread look up an open channel by its id.
 */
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
    private ArrayList authPrompts = new ArrayList();
    /// <summary>
    /// Wrapped with Hashtable.Synchronized because connections running on different threads add,
    /// remove and look up channels at the same time; keys are the values of SshChannel.GetId().
    /// </summary>
    protected internal Hashtable channels = Hashtable.Synchronized(new Hashtable());

    public SshServerHost(HostEvents events) : base(events) {}

    /// <summary>The host key: a PEM RSA private key file (password for an encrypted one).</summary>
    public void SetHostKey(string pemFile, string password) {
      hostKey = new CertificateEntry(6, pemFile, password, "*");
      // Only a key that holds its private part is accepted; a file with no private key fails here
      // with error 1035.
      if (!hostKey.HasPrivateKey()) throw new ScpException(1035, "The host key has no private key.");
    }

    public CertificateEntry GetHostKey() { return hostKey; }
    /// <summary>
    /// Stored without a range check and passed unchanged to every connection set up after this
    /// call.
    /// </summary>
    public void SetMaxAuthAttempts(int value) { maxAuthAttempts = value; }
    /// <summary>
    /// A comma-separated list, given to each new connection as it stands.
    /// </summary>
    public void SetAuthMethods(string value) { authMethods = value; }
    /// <summary>Adds a keyboard-interactive prompt.</summary>
    public void AddAuthPrompt(string prompt, bool echo) { authPrompts.Add(new AuthPrompt(prompt, echo)); }

    protected internal override object CreateConnection(Socket socket, string id) {
      return SetUp(new SshServerConnection(this, socket, id));
    }

    /// <summary>
    /// Values are handed over when the connection is set up, so replacing a host setting afterwards
    /// does not reach connections that already exist.
    /// </summary>
    protected internal SshServerConnection SetUp(SshServerConnection connection) {
      // The missing-key check happens per connection rather than at startup, so every accepted
      // socket fails until SetHostKey has been called.
      if (hostKey == null) throw new ScpException(1035, "No host key was given.");
      connection.SetMaxAuthAttempts(maxAuthAttempts);
      connection.SetAllowedAuthMethods(authMethods);
      connection.SetPrivateKey(hostKey);
      connection.SetServerSide(true);
      connection.SetOwnVersion("SSH-2.0-AppConnections_Server");
      return connection;
    }

    protected internal override void RunConnection(object connection, string id) {
      SshServerConnection serverConnection = (SshServerConnection)connection;
      ReportConnected(id, 0, "Connected.");
      // The handshake has to complete before Pump starts moving traffic for this connection.
      serverConnection.PerformHandshake();
      Pump(serverConnection, id);
    }

    /// <summary>The channel with this id, or null.</summary>
    internal SshChannel FindChannel(string channelId) {
      // The Hashtable indexer gives null for an unknown id, so the cast returns null rather than
      // throwing.
      return (SshChannel)channels[channelId];
    }

    // Called by the connections.
    internal string GetListenAddress() { return GetLocalHost(); }
    /// <summary>
    /// Returns the live list rather than a copy, so prompts added later are seen by callers.
    /// </summary>
    internal ArrayList GetAuthPrompts() { return authPrompts; }
    internal virtual void ReportServiceRequest(string connectionId, string service, bool[] accept) {
      SshServerConnection connection = GetConnection(connectionId) as SshServerConnection;
      // Extension info goes out when a client asks for ssh-userauth, before the sink is asked
      // whether to accept the service.
      if (connection != null && service == "ssh-userauth") connection.SendExtensionInfo();
      // The single-element arrays carry the sink's answer back to the connection that asked.
      if (events != null) events.FireServiceRequest(connectionId, service, accept);
    }
    internal void ReportUserAuthRequest(string connectionId, string user, string service, string method, string credential,
      bool[] success, bool[] partial, string[] methods) {
      if (events != null) events.FireUserAuthRequest(connectionId, user, service, method, credential, success, partial, methods, new string[] { "" });
    }
    internal void AddChannel(string connectionId, SshChannel channel) {
      // Assigning through the indexer replaces any channel already stored under the same id.
      channels[channel.GetId()] = channel;
      if (events != null) events.FireChannelOpened(connectionId, channel.GetId());
    }
    internal void RemoveChannel(string connectionId, SshChannel channel) {
      // Removing an id that is not present does nothing, but the closed event is still raised.
      channels.Remove(channel.GetId());
      if (events != null) events.FireChannelClosed(connectionId, channel.GetId());
    }
    internal void ReportChannelData(string connectionId, string channelId, byte[] data) {
      if (events != null) events.FireChannelDataIn(connectionId, channelId, data);
    }
    internal virtual void ReportChannelRequest(string connectionId, string channelId, string requestType, byte[] packet, bool[] accept) {
      if (events != null) events.FireChannelRequest(connectionId, channelId, requestType, packet, accept);
    }
    internal void ReportChannelRequested(string connectionId, string channelId, string requestType, byte[] packet) {
      if (events != null) events.FireChannelRequested(connectionId, channelId, requestType, packet);
    }
    internal void ReportLog(string connectionId, string message) {
      if (events != null) events.FireLog(connectionId, message);
    }
    internal virtual void ReportChannelEof(string connectionId, string channelId) {
      if (events != null) events.FireChannelEof(connectionId, channelId);
    }
    internal virtual void ReportChannelOpenRequest(string connectionId, string channelId, string channelType, byte[] extraData, bool[] accept) {
      if (events != null) events.FireChannelOpenRequest(connectionId, channelId, channelType, extraData, accept);
    }
    /// <summary>
    /// The port is passed in an array so the connection can read back a value the sink writes.
    /// </summary>
    internal void ReportTcpipForward(string connectionId, string address, int[] port, bool[] accept) {
      if (events != null) events.FireTcpipForward(connectionId, address, port, accept);
    }
    internal void ReportCancelForward(string connectionId, string address, int port) {
      if (events != null) events.FireCancelForward(connectionId, address, port);
    }
  }
}

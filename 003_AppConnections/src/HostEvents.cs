namespace App.Connections {
  /// <summary>
  /// The event sink a program hands to a host (ConnectionHost, SshServerHost, ServerHost). Each
  /// method does nothing by default, so the arrays the connection passes in keep the values the
  /// code gave them (for example, an authentication request stays refused).
  /// </summary>
  internal class HostEvents {
    // TCP host (ConnectionHost) and every connection of the SSH hosts.
    public virtual void FireConnected(string connectionId, int statusCode, string description) {}
    public virtual void FireDataIn(string connectionId, byte[] data, bool eol) {}
    public virtual void FireDisconnected(string connectionId, int statusCode, string description) {}
    public virtual void FireError(string connectionId, int errorCode, string description) {}
    // SSH host (SshServerHost).
    public virtual void FireLog(string connectionId, string message) {}
    public virtual void FireServiceRequest(string connectionId, string service, bool[] accept) {}
    /// <summary>methods[0] is the list of allowed methods sent back on failure; rootPath[0] (SFTP
    /// host only) is the directory, relative to the host's local root, the user is kept in.</summary>
    public virtual void FireUserAuthRequest(string connectionId, string user, string service, string authMethod,
      string authParam, bool[] accept, bool[] partialSuccess, string[] methods, string[] rootPath) {}
    public virtual void FireChannelOpenRequest(string connectionId, string channelId, string channelType, byte[] extraData, bool[] accept) {}
    public virtual void FireChannelOpened(string connectionId, string channelId) {}
    public virtual void FireChannelClosed(string connectionId, string channelId) {}
    public virtual void FireChannelEof(string connectionId, string channelId) {}
    public virtual void FireChannelDataIn(string connectionId, string channelId, byte[] data) {}
    public virtual void FireChannelRequest(string connectionId, string channelId, string requestType, byte[] packet, bool[] accept) {}
    public virtual void FireChannelRequested(string connectionId, string channelId, string requestType, byte[] packet) {}
    public virtual void FireTcpipForward(string connectionId, string address, int[] port, bool[] accept) {}
    public virtual void FireCancelForward(string connectionId, string address, int port) {}
    // SFTP host (ServerHost): one call per file operation, after the host did it on its local root
    // (before, for remove/mkdir/rmdir, where a status other than 0 stops it). operation is one of
    // realpath, stat, setstat, mkdir, rmdir, opendir, open, close, read, write, rename, remove.
    public virtual void FireSftpRequest(string connectionId, string user, string operation, string path,
      string otherPath, FileAttributes attributes, int[] status) {}
  }
}

/*
 * Hosts SFTP over the SSH server host. Each accepted socket becomes an SftpSession that copies the
 * host's current local root and maximum version. The host filters SSH negotiation itself: it
 * allows only two services and "session" channels, and binds one sftp subsystem channel per
 * connection. It closes that channel when the client sends end of input. Sessions call back into
 * the host to report authentication and file operations, which go to the events sink with the
 * caller's accept, status and result arrays passed through.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// The SFTP host on the SSH host: each accepted socket gets an SftpSession working on the host's
  /// local root. The host itself accepts the "ssh-userauth"/"ssh-connection" services, "session"
  /// channels and the "sftp" subsystem; the authentication and every file operation go to the sink.
  /// </summary>
  internal class ServerHost : SshServerHost {
    /// <summary>
    /// Copied into each session when its socket is accepted, so a later SetLocalRoot or
    /// SetMaxVersion affects only sessions created afterwards.
    /// </summary>
    private string localRoot = "";
    private int maxVersion = 6;

    public ServerHost(HostEvents events) : base(events) {}

    public void SetLocalRoot(string value) { localRoot = value; }
    public void SetMaxVersion(int value) { maxVersion = value; }

    /// <summary>
    /// The session is set up by the base first, then given the root and version values held at this
    /// moment.
    /// </summary>
    protected internal override object CreateConnection(Socket socket, string id) {
      SftpSession session = new SftpSession(this, socket, id);
      SetUp(session);
      session.SetLocalRoot(localRoot);
      session.SetMaxVersion(maxVersion);
      return session;
    }

    internal override void ReportServiceRequest(string connectionId, string service, bool[] accept) {
      // The decision is written into the shared one-element array before the base call, so the
      // base and its listeners see it.
      accept[0] = service == "ssh-userauth" || service == "ssh-connection";
      base.ReportServiceRequest(connectionId, service, accept);
    }

    internal override void ReportChannelOpenRequest(string connectionId, string channelId, string channelType, byte[] extraData, bool[] accept) {
      // Any channel type other than "session" leaves accept[0] false here.
      accept[0] = channelType == "session";
      base.ReportChannelOpenRequest(connectionId, channelId, channelType, extraData, accept);
    }

    internal override void ReportChannelRequest(string connectionId, string channelId, string requestType, byte[] packet, bool[] accept) {
      // The whole request packet is decoded as UTF-8, and the subsystem name is matched against
      // the end of that text.
      string text = Encoding.UTF8.GetString(packet);
      if (requestType == "subsystem" && text.EndsWith("sftp")) {
        SftpSession session = (SftpSession)GetConnection(connectionId);
        // Only the first sftp subsystem request on a connection is bound, while the session's
        // channel id still has length zero. A later request is not set to true here.
        if (session != null && session.GetSftpChannelId().Length == 0) {
          session.SetSftpChannelId(channelId);
          accept[0] = true;
        }
      }
      base.ReportChannelRequest(connectionId, channelId, requestType, packet, accept);
    }

    /// <summary>The client's end of input on the SFTP channel ends the subsystem: the channel is closed.</summary>
    internal override void ReportChannelEof(string connectionId, string channelId) {
      // The base handles the EOF first. A close is sent only when the EOF arrived on the channel
      // bound as this session's SFTP channel.
      base.ReportChannelEof(connectionId, channelId);
      SftpSession session = GetConnection(connectionId) as SftpSession;
      SshChannel channel = FindChannel(channelId);
      if (session != null && channel != null && session.GetSftpChannelId() == channelId) session.SendClose(channel);
    }

    private void ReportSftpRequest(string connectionId, string user, string operation, string path, string otherPath, FileAttributes attributes, int[] status) {
      // With no events sink, the request goes unreported and status keeps whatever the session put
      // in it.
      if (events != null) events.FireSftpRequest(connectionId, user, operation, path, otherPath, attributes, status);
    }

    // Called by the SFTP sessions.
    internal string GetNewline() { return "\n"; }
    internal void ReportSessionError(string connectionId, int errorCode, string description) { ReportError(connectionId, errorCode, description); }
    internal void ReportUserAuthRequest(string connectionId, string user, string service, string method, string credential,
      bool[] accept, bool[] partial, string[] methods, string[] rootPath) {
      if (events != null) events.FireUserAuthRequest(connectionId, user, service, method, credential, accept, partial, methods, rootPath);
    }
    /// <summary>
    /// The current value of result[0] travels as otherPath, so a handler sees the session's
    /// proposed answer.
    /// </summary>
    internal void ReportRealPath(string connectionId, string user, string path, int control, string[] result, int[] status) { ReportSftpRequest(connectionId, user, "realpath", path, result[0], null, status); }
    internal void ReportStat(string connectionId, string user, string path, int flags, FileAttributes attributes, int[] status) { ReportSftpRequest(connectionId, user, "stat", path, "", attributes, status); }
    internal void ReportSetStat(string connectionId, string user, string path, FileAttributes attributes, int[] status) { ReportSftpRequest(connectionId, user, "setstat", path, "", attributes, status); }
    internal void ReportMakeDirectory(string connectionId, string user, string path, FileAttributes attributes, int[] status) { ReportSftpRequest(connectionId, user, "mkdir", path, "", attributes, status); }
    internal void ReportRemoveDirectory(string connectionId, string user, string path, int[] status) { ReportSftpRequest(connectionId, user, "rmdir", path, "", null, status); }
    internal void ReportOpenDirectory(string connectionId, string user, string path, int[] status) { ReportSftpRequest(connectionId, user, "opendir", path, "", null, status); }
    /// <summary>
    /// handleId[0] is passed as otherPath, the same way as the realpath result.
    /// </summary>
    internal void ReportOpen(string connectionId, string user, string path, int access, int flags, FileAttributes attributes, string[] handleId, int[] status) { ReportSftpRequest(connectionId, user, "open", path, handleId[0], attributes, status); }
    internal void ReportClose(string connectionId, string user, string path, string handleId, int[] status) { ReportSftpRequest(connectionId, user, "close", path, handleId, null, status); }
    /// <summary>
    /// The handle goes in the path slot and the offset becomes decimal text: offset 4096 is
    /// reported as otherPath "4096". The read length is not passed on.
    /// </summary>
    internal void ReportRead(string connectionId, string user, string handleId, long offset, int length, int[] status) { ReportSftpRequest(connectionId, user, "read", handleId, "" + offset, null, status); }
    internal void ReportWrite(string connectionId, string user, string handleId, long offset, int[] status) { ReportSftpRequest(connectionId, user, "write", handleId, "" + offset, null, status); }
    internal void ReportRename(string connectionId, string user, string path, string newPath, int flags, int[] status) { ReportSftpRequest(connectionId, user, "rename", path, newPath, null, status); }
    internal void ReportRemove(string connectionId, string user, string path, int[] status) { ReportSftpRequest(connectionId, user, "remove", path, "", null, status); }
  }
}

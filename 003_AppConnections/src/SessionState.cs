using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace App.Connections {
  /// <summary>A connection's shared state: its lock, pending error, text encoding and constants.</summary>
  internal partial class SessionState : ChannelBase {
    /// <summary>Kerberos (GSS-API) sign-in is available: false, see stubs/Gssapi.</summary>
    internal static bool GssapiAvailable = false;
    internal static readonly byte[] EmptyBytes = new byte[0];
    /// <summary>The remote line end, "\n".</summary>
    internal static readonly byte[] RemoteLineEnd = { 10 };
    /// <summary>The local line end.</summary>
    internal static readonly byte[] LocalLineEnd = Encoding.ASCII.GetBytes(Environment.NewLine);
    /// <summary>The SCP line terminator, "\n".</summary>
    internal static readonly byte[] ScpLineEnd = { 10 };
    /// <summary>The local path separator.</summary>
    internal static readonly string LocalPathSeparator = Path.DirectorySeparatorChar.ToString();

    /// <summary>The connection's lock; waiters are woken with SessionLock.PulseAll(StateLock).</summary>
    protected internal readonly object StateLock;
    /// <summary>An error kept for the caller.</summary>
    protected internal ScpException PendingError;
    private string encoding = "UTF-8";

    public SessionState(object owner, Socket socket, object state) : base(owner, socket, state) { StateLock = WaitLock; }

    /// <summary>The text encoding of names and paths.</summary>
    protected internal string GetEncodingName() { return encoding; }
    public void SetEncodingName(string name) { encoding = name; }
    /// <summary>Clears the kept error.</summary>
    public void ClearPendingError() { PendingError = null; }
  }
}

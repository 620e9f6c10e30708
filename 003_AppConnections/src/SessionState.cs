using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace App.Connections {
  /// <summary>A connection's shared state: its lock, pending error, text encoding and constants.</summary>
  internal partial class SessionState : ChannelBase {
    /// <summary>Kerberos (GSS-API) sign-in is available: false, see stubs/Gssapi.</summary>
    internal static new bool c = false;
    internal static new readonly byte[] E = new byte[0];
    /// <summary>The remote line end, "\n".</summary>
    internal static readonly byte[] fo = { 10 };
    /// <summary>The local line end.</summary>
    internal static readonly byte[] L = Encoding.ASCII.GetBytes(Environment.NewLine);
    /// <summary>The SCP line terminator, "\n".</summary>
    internal static readonly byte[] fn = { 10 };
    /// <summary>The local path separator.</summary>
    internal static readonly string h = Path.DirectorySeparatorChar.ToString();

    // The files read these fields by the names of ChannelBase methods (q(...), p(), c(..), E()), hence "new".
    /// <summary>The connection's lock; waiters are woken with SessionLock.k(q).</summary>
    protected internal new readonly object q;
    /// <summary>An error kept for the caller.</summary>
    protected internal new ScpException p;
    private string encoding = "UTF-8";

    public SessionState(object owner, Socket socket, object state) : base(owner, socket, state) { q = WaitLock; }

    /// <summary>The text encoding of names and paths.</summary>
    protected internal string b() { return encoding; }
    public void Y(string name) { encoding = name; }
    /// <summary>Clears the kept error.</summary>
    public void Ck() { p = null; }
  }
}

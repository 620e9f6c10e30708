using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace App.Connections {
  /// <summary>
  /// A TCP connection with an event pump: connect (or take an accepted socket), read into an input
  /// buffer, hand the buffered input on (lines or raw data here; SSH packets in PacketTypeHelper),
  /// write, close. Raw data goes to SendData(data, eolFound); the close to OnDisconnected and
  /// SendError(code, text); errors to OnError and SendText(code, text); a made connection to
  /// OnConnected and SendMessage(code, text).
  /// </summary>
  internal class ChannelBase : IProtocolChannel {
    internal readonly object Lq = new object();
    private readonly object writeLock = new object();
    protected internal object Eo;
    internal Socket Sk;
    private string host = "";
    private int port;
    /// <summary>The timeout in seconds; 0 lets calls return without waiting.</summary>
    protected internal int id = 60;
    private bool connected, blocking = true, throwErrors, lineMode;
    private byte[] eol = new byte[0];
    internal byte[] Ib = new byte[16384];
    internal int Il;
    private Thread pumpThread;
    internal DateTime Lt = DateTime.Now;

    public ChannelBase(object owner, Socket socket, object state) {
      Eo = owner;
      if (socket != null) {
        Sk = socket;
        connected = true;
      }
    }

    public virtual void SetEventTarget(object target) { Eo = target; }
    public virtual void ClearEventTargets() { Eo = null; }
    public virtual void Close() { A(false); }
    public virtual void Disconnect() { A(false); }
    public virtual void SetTimeout(int value) { id = value; }
    public virtual void OnConnected(int statusCode, string description) {}
    public virtual void OnDisconnected(int statusCode, string description) {}
    public virtual void OnError(int errorCode, string description) {}
    public virtual void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {}
    public virtual void SendData(byte[] buffer, bool higher) {}
    public virtual void SendError(int direction, string value) {}
    public virtual void SendText(int direction, string value) {}
    public virtual void SendMessage(int direction, string value) {}
    protected internal virtual void UseDefaultPort() {}

    public void k(string remoteHost) { host = remoteHost; }
    public void n(int remotePort) { port = remotePort; }
    /// <summary>Sets the port when none is set yet.</summary>
    public void G(int defaultPort) { if (port == 0) port = defaultPort; }
    public string E() { return host; }
    /// <summary>The Kerberos service principal name; none is configured, so the default one is built.</summary>
    public string p() { return null; }
    public bool Cd() { return connected && Sk != null; }
    /// <summary>The peer's address.</summary>
    public string gy() {
      try { return ((IPEndPoint)Sk.RemoteEndPoint).Address.ToString(); } catch (Exception) { return ""; }
    }
    public int j(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>Sets the line terminator for line mode.</summary>
    public void d(byte[] terminator) { eol = terminator ?? new byte[0]; }
    /// <summary>Line mode: buffered input is handed on line by line.</summary>
    public void I(bool on) { lineMode = on; }

    public void Y(bool on) { blocking = on; }
    public void v(bool on) { throwErrors = on; }
    public Thread k() { return pumpThread; }
    public void p(int seconds) { Lt = DateTime.Now.AddSeconds(seconds); }

    /// <summary>Reports an error: thrown when v(true) was set, otherwise passed to OnError.</summary>
    public void l(ScpException e) {
      if (throwErrors) throw e;
      Er(e.R(), e.m());
    }

    /// <summary>Reports an error to the error callbacks.</summary>
    internal virtual void Er(int code, string text) {
      OnError(code, text);
      SendText(code, text);
    }

    /// <summary>Reports the close to the disconnect callbacks.</summary>
    internal virtual void Gone(int code, string text) {
      OnDisconnected(code, text);
      SendError(code, text);
    }

    /// <summary>Opens (connect true) or closes the TCP connection.</summary>
    public void c(bool connect, bool wait) {
      if (!connect) {
        A(false);
        return;
      }
      if (port == 0) UseDefaultPort();
      Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      IAsyncResult r = s.BeginConnect(host, port, null, null);
      if (!r.AsyncWaitHandle.WaitOne(id > 0 ? id * 1000 : -1)) {
        s.Close();
        throw new ScpException(301, "Timeout while connecting to " + host + ":" + port + ".");
      }
      s.EndConnect(r);
      s.NoDelay = true;
      Sk = s;
      Il = 0;
      A(true);
      OnConnected(0, "Connected to " + host + ":" + port + ".");
      SendMessage(0, "OK");
    }

    /// <summary>Marks the connection up (with a socket) or closes it.</summary>
    public virtual void A(bool up) {
      if (up) connected = Sk != null;
      else Dn(0, "Disconnected.");
    }

    /// <summary>Closes the socket once and reports the close.</summary>
    internal void Dn(int code, string text) {
      Socket s = Sk;
      bool was = connected;
      connected = false;
      Sk = null;
      if (s == null) return;
      try { s.Close(); } catch (Exception) {}
      if (was) Gone(code, text);
      lock (Lq) Monitor.PulseAll(Lq);
    }

    /// <summary>Reads what arrives within ms milliseconds into the input buffer; -1 when the connection is gone.</summary>
    internal int Rd(int ms) {
      Socket s = Sk;
      if (s == null) return -1;
      try {
        if (!s.Poll(Math.Max(ms, 0) * 1000, SelectMode.SelectRead)) return 0;
        if (Ib.Length - Il < 4096) Array.Resize(ref Ib, Ib.Length * 2);
        int n = s.Receive(Ib, Il, Ib.Length - Il, SocketFlags.None);
        if (n <= 0) {
          Dn(1001, "Connection closed by remote host.");
          return -1;
        }
        Il += n;
        return n;
      }
      catch (Exception e) {
        if (e is SocketException || e is ObjectDisposedException) {
          Dn(1001, "Connection lost: " + e.Message);
          return -1;
        }
        throw;
      }
    }

    /// <summary>Takes count bytes off the front of the input buffer.</summary>
    internal byte[] Tk(int count) {
      byte[] r = new byte[count];
      Buffer.BlockCopy(Ib, 0, r, 0, count);
      Buffer.BlockCopy(Ib, count, Ib, 0, Il - count);
      Il -= count;
      return r;
    }

    /// <summary>Writes raw bytes.</summary>
    internal void Wr(byte[] data, int offset, int length) {
      Socket s = Sk;
      if (s == null) throw new ScpException(1001, "Not connected.");
      try {
        lock (writeLock) {
          while (length > 0) {
            int n = s.Send(data, offset, length, SocketFlags.None);
            offset += n;
            length -= n;
          }
        }
      }
      catch (SocketException e) {
        Dn(1001, "Connection lost: " + e.Message);
        throw new ScpException(e, 1001, "Could not send: " + e.Message);
      }
    }

    /// <summary>Sends what the stream holds.</summary>
    public void x(TransferStream source) {
      byte[] buffer = new byte[16384];
      int n;
      while ((n = source.S(buffer, 0, buffer.Length)) > 0) Wr(buffer, 0, n);
    }

    /// <summary>Hands buffered input on; true when something was handled.</summary>
    internal virtual bool Dp() {
      if (Il == 0) return false;
      if (!lineMode || eol.Length == 0) {
        SendData(Tk(Il), false);
        return true;
      }
      int at = Ix(eol);
      if (at < 0) return false;
      byte[] line = Tk(at);
      Tk(eol.Length);
      SendData(line, true);
      return true;
    }

    /// <summary>Position of a byte sequence in the input buffer, or -1.</summary>
    internal int Ix(byte[] pattern) { return ArrayCopy.IndexOf(Ib, Il, pattern); }

    /// <summary>The event pump: handles buffered input, else waits a little for more.</summary>
    public void sH() {
      pumpThread = Thread.CurrentThread;
      if (Dp()) return;
      if (Rd(blocking ? 20 : 0) > 0) Dp();
    }

    /// <summary>Handles whatever input is already there, without waiting.</summary>
    public void V() {
      while (Dp()) {}
      while (Cd() && Rd(0) > 0) while (Dp()) {}
    }

    /// <summary>Wakes threads waiting on the connection's lock.</summary>
    public void w() {
      lock (Lq) Monitor.PulseAll(Lq);
    }

    /// <summary>Checks an RSA signature blob (string algorithm, string signature) over data with key.</summary>
    protected internal bool q(CertificateEntry key, string algorithm, byte[] signatureBlob, byte[] data) {
      DataArgs blob = new DataArgs(signatureBlob);
      string used = blob.h();
      byte[] signature = blob.Y();
      if (used != algorithm && !(algorithm == "ssh-rsa" && used.StartsWith("rsa-sha2-"))) return false;
      RSA rsa = key.GetRsa();
      return rsa != null && CryptoHelper.A(rsa.ExportParameters(false), signature, data, CryptoHelper.Hn(used));
    }
  }
}

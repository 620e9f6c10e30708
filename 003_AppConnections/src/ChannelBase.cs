using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace App.Connections {
  /// <summary>
  /// A TCP connection with an event pump: connect (or take an accepted socket), read into an input
  /// buffer, hand the buffered input on (lines or raw data here; SSH packets in PacketTypeHelper),
  /// write, close. Raw data goes to FireDataIn(data, eol); the close to OnDisconnected and
  /// FireDisconnected(code, text); errors to OnError and FireError(code, text); a made connection to
  /// OnConnected and FireConnected(code, text).
  /// </summary>
  internal class ChannelBase : IProtocolChannel {
    internal readonly object WaitLock = new object();
    private readonly object writeLock = new object();
    protected internal object EventTarget;
    internal Socket TcpSocket;
    private string host = "";
    private int port;
    /// <summary>The timeout in seconds; 0 lets calls return without waiting.</summary>
    protected internal int Timeout = 60;
    private bool connected, blocking = true, throwErrors, lineMode;
    private byte[] lineTerminator = new byte[0];
    internal byte[] InputBuffer = new byte[16384];
    internal int InputLength;
    private Thread pumpThread;
    internal DateTime TimeoutStart = DateTime.Now;

    public ChannelBase(object owner, Socket socket, object state) {
      EventTarget = owner;
      if (socket != null) {
        TcpSocket = socket;
        connected = true;
      }
    }

    public virtual void SetEventTarget(object target) { EventTarget = target; }
    public virtual void ClearEventTargets() { EventTarget = null; }
    public virtual void Close() { SetConnectionState(false); }
    public virtual void Disconnect() { SetConnectionState(false); }
    public virtual void SetTimeout(int value) { Timeout = value; }
    public virtual void OnConnected(int statusCode, string description) {}
    public virtual void OnDisconnected(int statusCode, string description) {}
    public virtual void OnError(int errorCode, string description) {}
    public virtual void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {}
    public virtual void FireDataIn(byte[] data, bool eol) {}
    public virtual void FireDisconnected(int code, string text) {}
    public virtual void FireError(int code, string text) {}
    public virtual void FireConnected(int code, string text) {}
    protected internal virtual void UseDefaultPort() {}

    public void SetHost(string remoteHost) { host = remoteHost; }
    public void SetPort(int remotePort) { port = remotePort; }
    /// <summary>Sets the port when none is set yet.</summary>
    public void SetDefaultPort(int defaultPort) { if (port == 0) port = defaultPort; }
    public string GetHost() { return host; }
    /// <summary>The Kerberos service principal name; none is configured, so the default one is built.</summary>
    public string GetServicePrincipalName() { return null; }
    public bool IsConnected() { return connected && TcpSocket != null; }
    /// <summary>The peer's address.</summary>
    public string GetRemoteAddress() {
      try { return ((IPEndPoint)TcpSocket.RemoteEndPoint).Address.ToString(); } catch (Exception) { return ""; }
    }
    public int CompareIgnoreCase(string left, string right) { return string.Compare(left, right, StringComparison.OrdinalIgnoreCase); }
    /// <summary>Sets the line terminator for line mode.</summary>
    public void SetLineTerminator(byte[] terminator) { lineTerminator = terminator ?? new byte[0]; }
    /// <summary>Line mode: buffered input is handed on line by line.</summary>
    public void SetLineMode(bool on) { lineMode = on; }

    public void SetBlocking(bool on) { blocking = on; }
    public void SetThrowErrors(bool on) { throwErrors = on; }
    public Thread GetPumpThread() { return pumpThread; }
    public void RestartTimeout(int seconds) { TimeoutStart = DateTime.Now.AddSeconds(seconds); }

    /// <summary>Reports an error: thrown when SetThrowErrors(true) was set, otherwise passed to OnError.</summary>
    public void ReportError(ScpException e) {
      if (throwErrors) throw e;
      RaiseErrorEvents(e.GetCode(), e.GetMessage());
    }

    /// <summary>Reports an error to the error callbacks.</summary>
    internal virtual void RaiseErrorEvents(int code, string text) {
      OnError(code, text);
      FireError(code, text);
    }

    /// <summary>Reports the close to the disconnect callbacks.</summary>
    internal virtual void RaiseDisconnectedEvents(int code, string text) {
      OnDisconnected(code, text);
      FireDisconnected(code, text);
    }

    /// <summary>Opens (connect true) or closes the TCP connection.</summary>
    public void SetConnected(bool connect, bool wait) {
      if (!connect) {
        SetConnectionState(false);
        return;
      }
      if (port == 0) UseDefaultPort();
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      IAsyncResult connectResult = socket.BeginConnect(host, port, null, null);
      if (!connectResult.AsyncWaitHandle.WaitOne(Timeout > 0 ? Timeout * 1000 : -1)) {
        socket.Close();
        throw new ScpException(301, "Timeout while connecting to " + host + ":" + port + ".");
      }
      socket.EndConnect(connectResult);
      socket.NoDelay = true;
      TcpSocket = socket;
      InputLength = 0;
      SetConnectionState(true);
      OnConnected(0, "Connected to " + host + ":" + port + ".");
      FireConnected(0, "OK");
    }

    /// <summary>Marks the connection up (with a socket) or closes it.</summary>
    public virtual void SetConnectionState(bool up) {
      if (up) connected = TcpSocket != null;
      else CloseSocket(0, "Disconnected.");
    }

    /// <summary>Closes the socket once and reports the close.</summary>
    internal void CloseSocket(int code, string text) {
      Socket socket = TcpSocket;
      bool wasConnected = connected;
      connected = false;
      TcpSocket = null;
      if (socket == null) return;
      try { socket.Close(); } catch (Exception) {}
      if (wasConnected) RaiseDisconnectedEvents(code, text);
      lock (WaitLock) Monitor.PulseAll(WaitLock);
    }

    /// <summary>Reads what arrives within ms milliseconds into the input buffer; -1 when the connection is gone.</summary>
    internal int ReadInput(int ms) {
      Socket socket = TcpSocket;
      if (socket == null) return -1;
      try {
        if (!socket.Poll(Math.Max(ms, 0) * 1000, SelectMode.SelectRead)) return 0;
        if (InputBuffer.Length - InputLength < 4096) Array.Resize(ref InputBuffer, InputBuffer.Length * 2);
        int n = socket.Receive(InputBuffer, InputLength, InputBuffer.Length - InputLength, SocketFlags.None);
        if (n <= 0) {
          CloseSocket(1001, "Connection closed by remote host.");
          return -1;
        }
        InputLength += n;
        return n;
      }
      catch (Exception e) {
        if (e is SocketException || e is ObjectDisposedException) {
          CloseSocket(1001, "Connection lost: " + e.Message);
          return -1;
        }
        throw;
      }
    }

    /// <summary>Takes count bytes off the front of the input buffer.</summary>
    internal byte[] TakeInput(int count) {
      byte[] taken = new byte[count];
      Buffer.BlockCopy(InputBuffer, 0, taken, 0, count);
      Buffer.BlockCopy(InputBuffer, count, InputBuffer, 0, InputLength - count);
      InputLength -= count;
      return taken;
    }

    /// <summary>Writes raw bytes.</summary>
    internal void WriteRaw(byte[] data, int offset, int length) {
      Socket socket = TcpSocket;
      if (socket == null) throw new ScpException(1001, "Not connected.");
      try {
        lock (writeLock) {
          while (length > 0) {
            int n = socket.Send(data, offset, length, SocketFlags.None);
            offset += n;
            length -= n;
          }
        }
      }
      catch (SocketException e) {
        CloseSocket(1001, "Connection lost: " + e.Message);
        throw new ScpException(e, 1001, "Could not send: " + e.Message);
      }
    }

    /// <summary>Sends what the stream holds.</summary>
    public void SendStream(TransferStream source) {
      byte[] buffer = new byte[16384];
      int n;
      while ((n = source.Read(buffer, 0, buffer.Length)) > 0) WriteRaw(buffer, 0, n);
    }

    /// <summary>Hands buffered input on; true when something was handled.</summary>
    internal virtual bool DispatchInput() {
      if (InputLength == 0) return false;
      if (!lineMode || lineTerminator.Length == 0) {
        FireDataIn(TakeInput(InputLength), false);
        return true;
      }
      int at = IndexOfInput(lineTerminator);
      if (at < 0) return false;
      byte[] line = TakeInput(at);
      TakeInput(lineTerminator.Length);
      FireDataIn(line, true);
      return true;
    }

    /// <summary>Position of a byte sequence in the input buffer, or -1.</summary>
    internal int IndexOfInput(byte[] pattern) { return ByteSearch.IndexOf(InputBuffer, InputLength, pattern); }

    /// <summary>The event pump: handles buffered input, else waits a little for more.</summary>
    public void DoEvents() {
      pumpThread = Thread.CurrentThread;
      if (DispatchInput()) return;
      if (ReadInput(blocking ? 20 : 0) > 0) DispatchInput();
    }

    /// <summary>Handles whatever input is already there, without waiting.</summary>
    public void ProcessPendingInput() {
      while (DispatchInput()) {}
      while (IsConnected() && ReadInput(0) > 0) while (DispatchInput()) {}
    }

    /// <summary>Wakes threads waiting on the connection's lock.</summary>
    public void WakeWaiters() {
      lock (WaitLock) Monitor.PulseAll(WaitLock);
    }

    /// <summary>Checks an RSA signature blob (string algorithm, string signature) over data with key.</summary>
    protected internal bool VerifyRsaSignature(CertificateEntry key, string algorithm, byte[] signatureBlob, byte[] data) {
      DataArgs blob = new DataArgs(signatureBlob);
      string used = blob.ReadString();
      byte[] signature = blob.ReadStringBytes();
      if (used != algorithm && !(algorithm == "ssh-rsa" && used.StartsWith("rsa-sha2-"))) return false;
      RSA rsa = key.GetRsa();
      return rsa != null && CryptoHelper.VerifyRsaSignature(rsa.ExportParameters(false), signature, data, CryptoHelper.GetSignatureHashName(used));
    }
  }
}

using System;
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// The SSH transport (RFC 4253) and connection layer (RFC 4254) under the client and the server:
  /// version exchange, binary packets, KEXINIT negotiation, Diffie-Hellman (group14 and group
  /// exchange), keys, RSA host key and user key signatures, service request and channels. Key
  /// exchange slots and callbacks are named differently by the client and the server; the base
  /// calls both names, each side overrides its own.
  /// </summary>
  internal partial class PacketTypeHelper : SessionState {
    // Diffie-Hellman: U own (client) or peer's (server) e, zl = f, T secret exponent, zk = K, zi p, zj g.
    protected internal BigNumber U, T, zi, zj, zk, zl;
    protected internal int zm = 2048, zn = 8192, X = 1024, yw, ys;
    protected internal bool zo, yz, C, abj;
    protected internal HashAlgorithm zp;
    // zt = V_C, zs = V_S, zu = I_C, zv = I_S.
    protected internal string zs, zt;
    protected internal byte[] zu, zv;
    /// <summary>Negotiated key exchange and host key algorithms.</summary>
    protected internal string yj = "", B = "";
    protected internal Hashtable yr = new Hashtable();
    // Client to server: cipher, key, iv, MAC, MAC key, compression; then server to client.
    protected internal string zy = "none", aaa = "none", aae = "none", aaf = "none", aai = "none", aak = "none";
    protected internal byte[] zz, aab, aah, aag, aaj;
    /// <summary>The client to server IV (hides the encoding method b(), as the files read both).</summary>
    protected internal new byte[] b;
    /// <summary>The private key the connection signs with: the user key of a client, the host key of a server.</summary>
    protected internal CertificateEntry zx;
    /// <summary>True on the server's side of a connection.</summary>
    protected internal bool zw;

    private string ownVersion = "SSH-2.0-AppConnections";
    private string[] hostKeyAlgorithms = { "rsa-sha2-256", "rsa-sha2-512", "ssh-rsa" };
    private string[] kexAlgorithms = { KexUtil.l, "diffie-hellman-group14-sha256", "diffie-hellman-group14-sha1" };
    private static readonly string[] Ciphers = { "aes128-ctr", "aes256-ctr" }, Macs = { "hmac-sha2-256", "hmac-sha1" }, None = { "none" };
    private byte[] hostKeyBlob, exchangeHash, sessionId, ownKexInit;
    private int window = 2097152, maxPacket = 32768;
    private bool logPackets;
    // packet layer state
    private readonly object sendLock = new object();
    private uint sendSeq, recvSeq;
    private CryptoHelper.Ctr sendCipher, recvCipher;
    private HMAC sendMac, recvMac;
    private byte[] firstBlock;
    private readonly Queue kexQueue = new Queue();

    public PacketTypeHelper(object owner, Socket socket, object state) : base(owner, socket, state) {}

    // ---- key exchange slots (client name / server name); the base calls both ----
    public virtual void SetExchangeValue(BigNumber o) {}
    public virtual void SetKeyExchange(BigNumber value) {}
    public virtual void SetSharedSecret(BigNumber o) {}
    public virtual void ComputeKeyHash() {}
    public virtual void ComputeSharedSecret() {}
    public virtual void SetSessionId(string m) {}
    public virtual void SetHostBanner(string value) {}
    public virtual void SetVersionString(string m) {}
    public virtual void SetServerVersion(string value) {}
    public virtual string GetVersionString() { return null; }
    public virtual string GetServerVersion() { return null; }
    public virtual void SetClientKeyInit(byte[] m) {}
    public virtual void SetSessionId(byte[] value) {}
    public virtual void SetServerKeyInit(byte[] m) {}
    public virtual void SetExchangeHash(byte[] value) {}
    protected internal virtual string ChooseAlgorithms(string[] serverVersions, string[] clientVersions) { return null; }
    protected internal virtual string NegotiateAlgorithm(string[] supported, string[] requested) { return null; }
    protected internal virtual void StartKeyExchange(DataArgs m) {}
    protected internal virtual void ProcessKeyExchangeInit(DataArgs packet) {}
    protected internal virtual void SendNewKeys() {}
    protected internal virtual void ReceiveNewKeys() {}
    protected internal virtual void OnNewKeysReceived() {}
    protected internal virtual void PerformConnect() { Hs(); }
    protected internal virtual void PerformHandshake() { Hs(); }
    protected internal virtual bool IsReady() { return IsConnected() && !abj; }
    protected internal virtual bool CanOpenChannel() { return IsConnected() && !abj; }

    // ---- status and channel callbacks (client names, then server names) ----
    protected internal virtual void OnStatus(string message) {}
    protected internal virtual void LogMessage(string message) {}
    public virtual void NotifyError(int code, string description) {}
    public virtual void SendDisconnect(int code, string description) {}
    protected internal virtual void OnChannelOpened(SshChannel c) {}
    protected internal virtual void OnChannelClosed(SshChannel c) {}
    protected internal virtual void NotifyChannelClosed(SshChannel channel) {}
    protected internal virtual void OnChannelEof(SshChannel c) {}
    protected internal virtual void NotifyChannelEnd(SshChannel channel) {}
    protected internal virtual void OnChannelData(SshChannel c, DataArgs rh) {}
    protected internal virtual void SendChannelRequest(SshChannel channel, DataArgs packet) {}
    protected internal virtual void OnExtendedData(SshChannel channel, DataArgs args) {}
    protected internal virtual void OnChannelRequest(SshChannel c, string requestType, DataArgs rh, bool[] processed) {}
    protected internal virtual void HandleChannelRequest(SshChannel channel, string requestType, DataArgs packet, bool[] accept) {}
    protected internal virtual void OnChannelRequested(SshChannel c, string requestType, DataArgs rh) {}
    protected internal virtual void SendChannelSignal(SshChannel channel, string name, DataArgs packet) {}
    protected internal virtual void OnChannelOpenRequest(string channelType, string remoteChannel, byte[] info, bool[] accept) {}
    protected internal virtual void ValidateChannelOpen(string channelId, string channelType, byte[] extraData, bool[] accept) {}

    /// <summary>A window adjust from the peer: adds the bytes to the channel's send window.</summary>
    protected internal virtual void OnChannelDataReceived(SshChannel channel, int length) { channel.AddRemoteWindow((uint)length); }

    private void Status(string text) { OnStatus(text); LogMessage(text); }

    // ---- options ----
    protected internal virtual string HandleOption(OptionReader prop) {
      if (prop.w("SSHKeyExchangeAlgorithms")) {
        if (prop.q()) return string.Join(",", kexAlgorithms);
        kexAlgorithms = CertificateEncoding.SplitNonEmpty(prop.s(), ",", true);
      }
      else if (prop.w("SSHPrivateKeyFile")) {
        // A PEM RSA private key file for public key authentication (a server's host key).
        if (prop.q()) return zx == null ? "" : CertificateEncoding.ToText(zx.GetStore());
        SetPrivateKey(new CertificateEntry(6, prop.s(), "", "*"));
      }
      else if (prop.w("LogSSHPackets")) {
        if (prop.q()) return "" + logPackets;
        logPackets = prop.j();
      }
      return "";
    }

    internal void SetPrivateKey(CertificateEntry key) { zx = key; }
    internal void SetServerSide(bool server) { zw = server; }

    // ---- small accessors the files call ----
    /// <summary>A new outgoing packet: five header bytes, then the message type.</summary>
    internal static DataArgs lo(int type) {
      DataArgs p = new DataArgs();
      p.G(0);
      p.s(0);
      p.s((byte)type);
      p.Ty = 5;
      return p;
    }
    /// <summary>A packet's message type.</summary>
    internal static int Vs(DataArgs m) { return m.a[m.Ty]; }
    /// <summary>The first of the client's algorithms that the server also lists, or null.</summary>
    internal static string vu(string[] server, string[] client) {
      foreach (string c in client) foreach (string s in server) if (c == s) return c;
      return null;
    }
    /// <summary>Sets the own version line (the client's V_C or the server's V_S).</summary>
    public void lp(string version) {
      ownVersion = version;
      SetVersionString(version);
      SetServerVersion(version);
    }
    /// <summary>The own version line.</summary>
    public string n() { return ownVersion; }
    public void lk(string[] algorithms) { hostKeyAlgorithms = algorithms; }
    public string[] m() { return hostKeyAlgorithms; }
    /// <summary>Sets K_S, the host key blob the exchange hash covers.</summary>
    public void lh(byte[] blob) { hostKeyBlob = blob; }
    public BigNumber BK() { return zl; }
    public BigNumber BL() { return U; }
    public byte[] Bh() { return exchangeHash; }
    public byte[] BR() { return sessionId; }
    /// <summary>1 when an RSA private key is held, else 0.</summary>
    public int BS() { return zx != null && zx.HasPrivateKey() ? 1 : 0; }
    public byte[] BP() { return zx == null ? null : zx.GetSshPublicKey(); }
    public void EI(int value) { window = value; }
    public void Ek(int value) { maxPacket = value; }
    public int BT() { return window; }
    public int BB() { return maxPacket; }
    public bool By() { return logPackets; }
    /// <summary>Channel keepalive requests are answered (with failure) while connected.</summary>
    public bool BQ() { return IsConnected(); }
    public Hashtable Bu() { return yr; }
    /// <summary>Delayed compression is never negotiated (only "none" is offered).</summary>
    public void BW() { throw new ScpException(1034, "zlib@openssh.com compression is not supported."); }
    public string lX(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    public byte[] lF(string hex) {
      byte[] r = new byte[hex.Length / 2];
      for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return r;
    }

    // ---- Diffie-Hellman ----
    /// <summary>Takes the secret exponent and publishes g^x mod p through both sides' slots.</summary>
    public void lJ(BigNumber x) {
      T = x;
      BigNumber pub = zj.W(x, zi);
      SetExchangeValue(pub);
      SetSharedSecret(pub);
    }

    /// <summary>Sets up group 14 (RFC 3526, 2048 bits) for a plain exchange and a random exponent.</summary>
    public void Bc() {
      zi = new BigNumber(KexUtil.acj[1], 16);
      zj = new BigNumber("2", 10);
      zp = CryptoHelper.A(yj.EndsWith("sha256") ? "SHA256" : "SHA1");
      lJ(new BigNumber(CryptoHelper.W(32)));
    }

    /// <summary>Computes K through both sides' slots, then the exchange hash H.</summary>
    public void Bm() {
      ComputeKeyHash();
      ComputeSharedSecret();
      DataArgs h = new DataArgs();
      h.v(zt);
      h.v(zs);
      h.Z(zu);
      h.Z(zv);
      h.Z(hostKeyBlob);
      if (KexUtil.U(yj)) {
        if (!zo) h.G(X);
        h.G(zm);
        if (!zo) h.G(zn);
        h.Z(zi.t());
        h.Z(zj.t());
      }
      h.Z(U.t());
      h.Z(zl.t());
      h.Z(zk.t());
      exchangeHash = zp.ComputeHash(h.k());
      if (sessionId == null) sessionId = exchangeHash;
    }

    /// <summary>Derives the keys of both directions (RFC 4253 section 7.2).</summary>
    public void BV() {
      b = Derive('A', 16);
      aag = Derive('B', 16);
      zz = Derive('C', CryptoHelper.Kl(zy));
      aah = Derive('D', CryptoHelper.Kl(aaf));
      aab = Derive('E', CryptoHelper.Kl(aaa));
      aaj = Derive('F', CryptoHelper.Kl(aai));
    }

    private byte[] Derive(char letter, int length) {
      DataArgs d = new DataArgs();
      d.Z(zk.t());
      d.t(exchangeHash);
      d.s((byte)letter);
      d.t(sessionId);
      byte[] key = zp.ComputeHash(d.k());
      while (key.Length < length) {
        DataArgs more = new DataArgs();
        more.Z(zk.t());
        more.t(exchangeHash);
        more.t(key);
        byte[] next = zp.ComputeHash(more.k());
        byte[] joined = new byte[key.Length + next.Length];
        Buffer.BlockCopy(key, 0, joined, 0, key.Length);
        Buffer.BlockCopy(next, 0, joined, key.Length, next.Length);
        key = joined;
      }
      return CryptoHelper.Fit(key, Math.Max(length, 1));
    }

    /// <summary>Switches outgoing packets to the new cipher and MAC.</summary>
    public void k(string cipher, byte[] key, byte[] iv, string mac, byte[] macKey, string compression) {
      lock (sendLock) {
        sendCipher = new CryptoHelper.Ctr(cipher, key, iv);
        sendMac = CryptoHelper.Mac(mac, macKey);
      }
    }

    /// <summary>Switches incoming packets to the new cipher and MAC.</summary>
    public void y(string cipher, byte[] key, byte[] iv, string mac, byte[] macKey, string compression) {
      recvCipher = new CryptoHelper.Ctr(cipher, key, iv);
      recvMac = CryptoHelper.Mac(mac, macKey);
    }

    /// <summary>Signs data with the held key and adds the signature blob: a server signs H under the
    /// negotiated host key algorithm, a client signs its request with "ssh-rsa".</summary>
    public void O(DataArgs packet, byte[] data) {
      string algorithm = zw && B.StartsWith("rsa-sha2-") ? B : "ssh-rsa";
      RSA rsa = zx.GetRsa();
      DataArgs sig = new DataArgs();
      sig.v(algorithm);
      sig.Z(CryptoHelper.Sg(rsa.ExportParameters(true), data, CryptoHelper.Hn(algorithm)));
      packet.Z(sig.k());
    }

    // ---- handshake ----
    /// <summary>Version exchange and the first key exchange, up to state 4.</summary>
    private void Hs() {
      lp(ownVersion);
      WriteRaw(Encoding.ASCII.GetBytes(ownVersion + "\r\n"), 0, ownVersion.Length + 2);
      string peer;
      do {
        int at;
        DateTime end = DateTime.Now.AddSeconds(Timeout > 0 ? Timeout : 3600);
        while ((at = IndexOfInput(fo)) < 0) {
          if (ReadInput(200) < 0) throw new ScpException(1001, "Connection closed during the version exchange.");
          if (DateTime.Now > end) throw new ScpException(301, "Timeout while waiting for the peer's version.");
        }
        peer = Encoding.UTF8.GetString(TakeInput(at + 1)).TrimEnd('\r', '\n');
      } while (!peer.StartsWith("SSH-"));
      SetLineMode(false);
      if (!peer.StartsWith("SSH-2.0-") && !peer.StartsWith("SSH-1.99-")) throw new ScpException(1034, "Unsupported protocol version: " + peer + ".");
      Status("Remote host version: " + peer);
      OnConnectionStatus("RemoteVersion", 0, peer, "");
      SetSessionId(peer);
      SetHostBanner(peer);
      yw = 0;
      SendKexInit();
      while (yw != 4) {
        DataArgs m = Rp();
        Dispatch(m);
      }
    }

    private void SendKexInit() {
      DataArgs k = lo(20);
      k.t(CryptoHelper.W(16));
      k.v(string.Join(",", kexAlgorithms));
      k.v(string.Join(",", hostKeyAlgorithms));
      foreach (string[] list in new string[][] { Ciphers, Ciphers, Macs, Macs, None, None }) k.v(string.Join(",", list));
      k.v("");
      k.v("");
      k.H(false);
      k.G(0);
      ownKexInit = k.O(5);
      SetClientKeyInit(ownKexInit);
      SetSessionId(ownKexInit);
      abj = true;
      f(k, true);
    }

    private string Pick(string what, string[] own, string[] peer) {
      string[] server = zw ? own : peer, client = zw ? peer : own;
      string r = ChooseAlgorithms(server, client) ?? NegotiateAlgorithm(client, server) ?? vu(server, client);
      if (r == null) throw new ScpException(1034, "No common " + what + " algorithm. Server offers: " + string.Join(",", server) + ".");
      return r;
    }

    private void ReceiveKexInit(DataArgs m) {
      if (yw == 4) {
        yw = 0;
        SendKexInit();
      }
      byte[] peerInit = m.k();
      SetServerKeyInit(peerInit);
      SetExchangeHash(peerInit);
      m.Jd(16);
      string[][] lists = new string[10][];
      for (int i = 0; i < 10; i++) lists[i] = CertificateEncoding.SplitNonEmpty(m.h(), ",", true);
      C = m.V();
      yj = Pick("key exchange", kexAlgorithms, lists[0]);
      B = Pick("host key", hostKeyAlgorithms, lists[1]);
      string encOut = Pick("cipher", Ciphers, lists[zw ? 3 : 2]), encIn = Pick("cipher", Ciphers, lists[zw ? 2 : 3]);
      string macOut = Pick("MAC", Macs, lists[zw ? 5 : 4]), macIn = Pick("MAC", Macs, lists[zw ? 4 : 5]);
      Pick("compression", None, lists[6]);
      Pick("compression", None, lists[7]);
      zy = zw ? encIn : encOut;
      aaf = zw ? encOut : encIn;
      aaa = zw ? macIn : macOut;
      aai = zw ? macOut : macIn;
      Status("Negotiated " + yj + ", " + B + ", " + zy + "/" + aaf + ", " + aaa + "/" + aai + ".");
      yw = 1;
      m.e = 1;
      StartKeyExchange(m);
      m.e = 1;
      ProcessKeyExchangeInit(m);
    }

    // ---- packets ----
    /// <summary>Sends a packet (the bool marks key exchange packets, which may go while others wait).</summary>
    public void f(DataArgs m, bool kex) {
      if (!kex) {
        while (abj && IsConnected()) {
          if (GetPumpThread() == System.Threading.Thread.CurrentThread || GetPumpThread() == null) Dispatch(Rp());
          else lock (q) System.Threading.Monitor.Wait(q, 50);
        }
      }
      lock (sendLock) {
        int payload = m.c - 5, block = sendCipher == null ? 8 : 16;
        int pad = block - (5 + payload) % block;
        if (pad < 4) pad += block;
        byte[] packet = new byte[5 + payload + pad];
        Buffer.BlockCopy(m.a, 5, packet, 5, payload);
        Buffer.BlockCopy(CryptoHelper.W(pad), 0, packet, 5 + payload, pad);
        packet[0] = (byte)((packet.Length - 4) >> 24); packet[1] = (byte)((packet.Length - 4) >> 16);
        packet[2] = (byte)((packet.Length - 4) >> 8); packet[3] = (byte)(packet.Length - 4);
        packet[4] = (byte)pad;
        byte[] mac = null;
        if (sendMac != null) mac = Mac(sendMac, sendSeq, packet, packet.Length);
        if (sendCipher != null) sendCipher.X(packet, 0, packet.Length);
        sendSeq++;
        WriteRaw(packet, 0, packet.Length);
        if (mac != null) WriteRaw(mac, 0, mac.Length);
      }
      if (logPackets) Status("Sent packet type " + Vs(m) + ", " + (m.c - 5) + " bytes.");
    }

    public void lT(DataArgs m) { f(m, false); }

    private static byte[] Mac(HMAC mac, uint seq, byte[] packet, int length) {
      byte[] s = { (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq };
      mac.Initialize();
      mac.TransformBlock(s, 0, 4, null, 0);
      mac.TransformFinalBlock(packet, 0, length);
      return mac.Hash;
    }

    /// <summary>Parses one packet from the input buffer, or null when it is not complete yet.</summary>
    private DataArgs Parse() {
      int block = recvCipher == null ? 8 : 16;
      if (firstBlock == null) {
        if (InputLength < block) return null;
        firstBlock = TakeInput(block);
        if (recvCipher != null) recvCipher.X(firstBlock, 0, block);
      }
      int length = CertificateEncoding.ReadInt32BigEndian(firstBlock, 0);
      if (length < 5 || length > 262144 + 1024) throw new ScpException(1105, "Invalid packet length " + length + ".");
      int macLength = recvMac == null ? 0 : recvMac.HashSize / 8;
      int rest = 4 + length - block;
      if (InputLength < rest + macLength) return null;
      byte[] packet = new byte[4 + length];
      Buffer.BlockCopy(firstBlock, 0, packet, 0, block);
      Buffer.BlockCopy(TakeInput(rest), 0, packet, block, rest);
      if (recvCipher != null) recvCipher.X(packet, block, rest);
      firstBlock = null;
      if (recvMac != null) {
        if (!CertificateEncoding.BytesEqual(Mac(recvMac, recvSeq, packet, packet.Length), TakeInput(macLength))) throw new ScpException(1105, "Packet MAC check failed.");
      }
      recvSeq++;
      DataArgs m = new DataArgs(packet, 5, length - 1 - packet[4]);
      m.e = 1;
      if (logPackets) Status("Received packet type " + Vs(m) + ", " + m.c + " bytes.");
      return m;
    }

    /// <summary>Waits for the next packet; throws on timeout or when the connection is gone.</summary>
    internal DataArgs Rp() {
      DateTime start = DateTime.Now;
      while (true) {
        DataArgs m = Parse();
        if (m != null) return m;
        if (ReadInput(200) < 0 || !IsConnected()) throw new ScpException(1001, "Encountered error while waiting for packet: server disconnected.");
        DateTime from = TimeoutStart > start ? TimeoutStart : start;
        if (Timeout > 0 && (DateTime.Now - from).TotalSeconds > Timeout) throw new ScpException(301, "Timeout while waiting for packet.");
      }
    }

    internal override bool DispatchInput() {
      DataArgs m = Parse();
      if (m == null) return false;
      Dispatch(m);
      return true;
    }

    /// <summary>Hands a packet to HandleMessage; unknown messages are answered with UNIMPLEMENTED.</summary>
    private void Dispatch(DataArgs m) {
      try {
        if (!HandleMessage(m)) {
          DataArgs u = lo(3);
          u.G((int)(recvSeq - 1));
          lT(u);
        }
      }
      catch (ScpException e) {
        if (e.R() == 1030 || e.R() == 1031 || e.R() == 1034 || e.R() == 1105 || e.R() == 13003) SetConnectionState(false);
        throw;
      }
    }

    /// <summary>Reads packets until one of the given types arrives (any type when none are given);
    /// the others are handled on the way.</summary>
    public DataArgs vv(DataArgs send, byte[] types) {
      if (send != null) lT(send);
      while (true) {
        DataArgs m = Rp();
        if (types.Length == 0) return m;
        if (Array.IndexOf(types, (byte)Vs(m)) >= 0) return m;
        Dispatch(m);
      }
    }

    public DataArgs li(int type) { return vv(null, new byte[] { (byte)type }); }
    public DataArgs vg(DataArgs send, int type) { return vv(send, new byte[] { (byte)type }); }

    /// <summary>Requests a service and waits for its acceptance.</summary>
    public void Vg(string service) {
      Status("Requesting service \"" + service + "\".");
      DataArgs r = lo(5);
      r.v(service);
      vv(r, new byte[] { 6 });
    }

    /// <summary>Sends DISCONNECT with a reason code and closes.</summary>
    public void s(int reason, string description) {
      try {
        DataArgs d = lo(1);
        d.G(reason);
        d.v(description);
        d.v("");
        f(d, true);
      }
      catch (ScpException) {}
      CloseSocket(reason, description);
    }

    public override void SetConnectionState(bool up) {
      if (!up && IsConnected() && yw == 4) s(11, "Disconnected by application.");
      base.SetConnectionState(up);
      if (!up) Rs();
    }

    private void Rs() {
      sendCipher = recvCipher = null;
      sendMac = recvMac = null;
      sendSeq = recvSeq = 0;
      firstBlock = null;
      sessionId = null;
      yw = 0;
      abj = false;
      yr.Clear();
    }

    internal override void RaiseDisconnectedEvents(int code, string text) {
      base.RaiseDisconnectedEvents(code, text);
      SendDisconnect(code, text);
    }

    internal override void RaiseErrorEvents(int code, string text) {
      base.RaiseErrorEvents(code, text);
      NotifyError(code, text);
    }

    /// <summary>Closes the connection and clears its state.</summary>
    public void BI() {
      SetConnectionState(false);
      Ck();
    }

    /// <summary>Closes the connection.</summary>
    public void gB() { SetConnectionState(false); }

    // ---- messages ----
    protected internal virtual bool HandleMessage(DataArgs m) {
      SshChannel c;
      switch (Vs(m)) {
        case 1: {
          int reason = m.n();
          string text = m.h();
          Status("Disconnect from peer: " + text);
          CloseSocket(reason, text);
          return true;
        }
        case 2: case 4: case 7: return true;
        case 3: Status("Peer did not implement packet " + m.n() + "."); return true;
        case 20: ReceiveKexInit(m); return true;
        case 21:
          ReceiveNewKeys();
          OnNewKeysReceived();
          yw = 4;
          abj = false;
          WakeWaiters();
          return true;
        case 80: {
          m.h();
          if (m.V()) lT(lo(82));
          return true;
        }
        case 81: case 82: return true;
        case 90: HandleChannelOpen(m); return true;
      }
      if (Vs(m) < 91 || Vs(m) > 100) return false;
      c = ChannelRegistry.Get(yr, "" + m.n());
      if (c == null) return true;
      switch (Vs(m)) {
        case 91: c.SetRemoteParameters(m.n(), (uint)m.n(), m.n()); return true;
        case 93: OnChannelDataReceived(c, m.n()); return true;
        case 94: {
          int at = m.e;
          int length = m.p(at);
          Ad(c, length);
          OnChannelData(c, m);
          m.e = at;
          SendChannelRequest(c, m);
          return true;
        }
        case 95: {
          Ad(c, m.p(m.e + 4));
          OnExtendedData(c, m);
          return true;
        }
        case 96:
          OnChannelEof(c);
          NotifyChannelEnd(c);
          return true;
        case 97:
          c.Closed = true;
          VV(c);
          yr.Remove("" + c.GetLocalNumber());
          OnChannelClosed(c);
          NotifyChannelClosed(c);
          return true;
        case 98: {
          string type = m.h();
          bool wantReply = m.V();
          int at = m.e;
          bool[] reply = { false };
          OnChannelRequest(c, type, m, reply);
          m.e = at;
          HandleChannelRequest(c, type, m, reply);
          if (wantReply && !c.CloseSent) {
            DataArgs r = lo(reply[0] ? 99 : 100);
            r.G(c.GetRemoteNumber());
            lT(r);
          }
          m.e = at;
          OnChannelRequested(c, type, m);
          m.e = at;
          SendChannelSignal(c, type, m);
          return true;
        }
      }
      return true;
    }

    /// <summary>Counts received channel data against the local window and tops it up at half.</summary>
    private void Ad(SshChannel c, int length) {
      c.AddLocalWindow(-length);
      if (c.GetLocalWindow() < BT() / 2 && !c.CloseSent) {
        int add = BT() - c.GetLocalWindow();
        c.AddLocalWindow(add);
        DataArgs a = lo(93);
        a.G(c.GetRemoteNumber());
        a.G(add);
        lT(a);
      }
    }

    /// <summary>A channel open request from the peer (the client's side; a server overrides this).</summary>
    protected internal virtual void HandleChannelOpen(DataArgs packet) {
      string type = packet.h();
      int sender = packet.n();
      long peerWindow = (uint)packet.n();
      int peerMax = packet.n();
      bool[] accept = { false };
      OnChannelOpenRequest(type, "" + sender, packet.O(packet.f()), accept);
      if (!accept[0]) {
        DataArgs r = lo(92);
        r.G(sender);
        r.G(1);
        r.v("Channel open refused.");
        r.v("");
        lT(r);
        return;
      }
      SshChannel c = CreateChannel(type);
      c.SetRemoteParameters(sender, peerWindow, peerMax);
      DataArgs ok = lo(91);
      ok.G(sender);
      ok.G(c.GetLocalNumber());
      ok.G(c.GetLocalWindow());
      ok.G(c.GetLocalMaxPacket());
      lT(ok);
      OnChannelOpened(c);
    }

    // ---- channels ----
    /// <summary>Makes a channel object with a free local number and registers it.</summary>
    public virtual SshChannel CreateChannel(string channelType) {
      int number = ys;
      while (yr.ContainsKey("" + number)) number++;
      ys = number + 1;
      SshChannel c = new SshChannel(this, channelType, "" + number);
      c.SetLocalParameters(number, BT(), BB());
      ChannelRegistry.Set(yr, "" + number, c);
      return c;
    }

    /// <summary>Opens a channel of the given type and waits for the peer's answer.</summary>
    public SshChannel vi(string channelType, byte[] extra) {
      SshChannel c = CreateChannel(channelType);
      Status("Opening \"" + channelType + "\" channel [" + c.GetLocalNumber() + "].");
      DataArgs o = lo(90);
      o.v(channelType);
      o.G(c.GetLocalNumber());
      o.G(c.GetLocalWindow());
      o.G(c.GetLocalMaxPacket());
      if (extra != null) o.t(extra);
      DataArgs r = vv(o, new byte[] { 91, 92 });
      if (Vs(r) == 92) {
        yr.Remove("" + c.GetLocalNumber());
        r.n();
        int reason = r.n();
        throw new ScpException(1033, "Could not open channel (" + reason + "): " + r.h());
      }
      r.n();
      c.SetRemoteParameters(r.n(), (uint)r.n(), r.n());
      OnChannelOpened(c);
      return c;
    }

    public SshChannel lz(string channelType) { return vi(channelType, null); }

    /// <summary>Opens a session channel, with a terminal when pty is nonzero, and runs command in it.</summary>
    public SshChannel f(string command, int pty, string term, int dpyWindow) {
      SshChannel c = lz("session");
      if (pty != 0) ((SshClient)this).OpenPseudoTerminal(c, term, 24, 80, false, "\0");
      ((SshClient)this).StartChannelService(c, "exec", command);
      return c;
    }

    /// <summary>The channel with the given local number.</summary>
    public SshChannel VW(string number) {
      SshChannel c = ChannelRegistry.Get(yr, number);
      if (c == null) throw new ScpException(1033, "No such channel: " + number + ".");
      return c;
    }

    public new void L(SshChannel c, byte[] data) { SendChannelData(c, data, 0, data.Length); }
    public void u(SshChannel c, byte[] data, int offset, int length) { SendChannelData(c, data, offset, length); }

    /// <summary>Sends channel data within the peer's window and packet size, waiting for window when needed.</summary>
    protected internal virtual void SendChannelData(SshChannel c, byte[] data, int offset, int length) {
      while (length > 0) {
        while (c.GetRemoteWindow() <= 0) {
          if (c.Closed || !IsConnected()) throw new ScpException(1001, "Channel closed while sending.");
          Dispatch(Rp());
        }
        int chunk = (int)Math.Min(Math.Min(length, c.GetRemoteWindow()), Math.Max(c.GetRemoteMaxPacket() - 64, 1));
        DataArgs d = lo(94);
        d.G(c.GetRemoteNumber());
        d.n(data, offset, chunk);
        lT(d);
        c.UseRemoteWindow(chunk);
        offset += chunk;
        length -= chunk;
      }
    }

    /// <summary>Sends EOF on a channel once.</summary>
    internal void Ce(SshChannel c) {
      if (c.EofSent || c.CloseSent) return;
      c.EofSent = true;
      DataArgs e = lo(96);
      e.G(c.GetRemoteNumber());
      lT(e);
    }

    /// <summary>Sends CLOSE on a channel once.</summary>
    public void VV(SshChannel c) {
      if (c.CloseSent || !IsConnected()) return;
      c.CloseSent = true;
      DataArgs e = lo(97);
      e.G(c.GetRemoteNumber());
      lT(e);
    }
  }
}

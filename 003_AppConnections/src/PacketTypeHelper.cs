/*
 * Runs the SSH transport and connection layers for either side of a connection. A connect or
 * handshake sends the own version line, reads the peer's, sends KEXINIT and dispatches packets
 * until NEWKEYS sets KexState to 4. ReceiveKexInit negotiates the algorithms and hands over to
 * StartKeyExchange and ProcessKeyExchangeInit, which client and server subclasses supply along
 * with the other empty virtual slots. WritePacket and ParsePacket frame, pad, MAC and encrypt
 * packets with per-direction sequence numbers, holding other traffic while KexInProgress is set.
 * Dispatch passes incoming messages to HandleMessage, which answers transport messages and routes
 * channel messages to the SshChannel objects kept in Channels.
 */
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
    // Diffie-Hellman: ClientPublicValue = e (the client's own, or the peer's on a server), ServerPublicValue = f, SecretExponent = x/y, SharedSecret = K, GroupPrime = p, GroupGenerator = g.
    protected internal BigNumber ClientPublicValue, SecretExponent, GroupPrime, GroupGenerator, SharedSecret, ServerPublicValue;
    /// <summary>
    /// KexState goes from 0 (nothing negotiated) through 1 (KEXINIT processed) to 4 (new keys in
    /// use). The three group sizes feed the group exchange part of the exchange hash.
    /// ChannelCounter is where the search for the next free local channel number begins.
    /// </summary>
    protected internal int PreferredGroupBits = 2048, MaxGroupBits = 8192, MinGroupBits = 1024, KexState, ChannelCounter;
    /// <summary>
    /// OldGroupExchangeRequest leaves min and max out of the exchange hash, so it must match the
    /// request actually sent. FirstKexPacketFollows records the flag from the peer's KEXINIT.
    /// </summary>
    protected internal bool OldGroupExchangeRequest, DeferNewKeys, FirstKexPacketFollows, KexInProgress;
    /// <summary>
    /// Chosen from the negotiated key exchange name; H and every derived key use it.
    /// </summary>
    protected internal HashAlgorithm ExchangeHashAlgorithm;
    // V_C, V_S (version lines) and I_C, I_S (KEXINIT payloads) of the exchange hash.
    protected internal string ServerVersionLine, ClientVersionLine;
    protected internal byte[] ClientKexInit, ServerKexInit;
    /// <summary>Negotiated key exchange and host key algorithms.</summary>
    protected internal string KexAlgorithm = "", HostKeyAlgorithm = "";
    /// <summary>
    /// Keys are local channel numbers as decimal strings; values are SshChannel objects.
    /// </summary>
    protected internal Hashtable Channels = new Hashtable();
    // Client to server: cipher, key, iv, MAC, MAC key, compression; then server to client.
    protected internal string ClientToServerCipher = "none", ClientToServerMac = "none", ClientToServerCompression = "none", ServerToClientCipher = "none", ServerToClientMac = "none", ServerToClientCompression = "none";
    protected internal byte[] ClientToServerKey, ClientToServerMacKey, ServerToClientKey, ServerToClientIv, ServerToClientMacKey;
    /// <summary>The client to server IV.</summary>
    protected internal byte[] ClientToServerIv;
    /// <summary>The private key the connection signs with: the user key of a client, the host key of a server.</summary>
    protected internal CertificateEntry SigningKey;
    /// <summary>True on the server's side of a connection.</summary>
    protected internal bool IsServerSide;

    /// <summary>
    /// Sent, followed by CR LF, as the first line on the connection.
    /// </summary>
    private string ownVersion = "SSH-2.0-AppConnections";
    /// <summary>
    /// Order matters, because the client's preference decides, as FindCommonAlgorithm shows.
    /// </summary>
    private string[] hostKeyAlgorithms = { "rsa-sha2-256", "rsa-sha2-512", "ssh-rsa" };
    private string[] kexAlgorithms = { KexUtil.GroupExchangeSha256, "diffie-hellman-group14-sha256", "diffie-hellman-group14-sha1" };
    /// <summary>
    /// Compression is offered only as none.
    /// </summary>
    private static readonly string[] Ciphers = { "aes128-ctr", "aes256-ctr" }, Macs = { "hmac-sha2-256", "hmac-sha1" }, None = { "none" };
    /// <summary>
    /// sessionId is the first exchange hash and stays fixed across later key exchanges until the
    /// transport is reset.
    /// </summary>
    private byte[] hostKeyBlob, exchangeHash, sessionId, ownKexInit;
    /// <summary>
    /// Defaults for new channels: a 2 MiB receive window and 32 KiB packets.
    /// </summary>
    private int window = 2097152, maxPacket = 32768;
    private bool logPackets;
    // packet layer state
    private readonly object sendLock = new object();
    /// <summary>
    /// Each counts packets in its direction from zero and wraps at 2^32, as uint arithmetic does.
    /// </summary>
    private uint sendSeq, recvSeq;
    private CryptoHelper.Ctr sendCipher, recvCipher;
    private HMAC sendMac, recvMac;
    /// <summary>
    /// The first block of a packet, already taken from input and decrypted while the rest had not
    /// yet arrived. It is kept so it is not decrypted a second time, which would put the counter
    /// stream out of step.
    /// </summary>
    private byte[] firstBlock;
    private readonly Queue kexQueue = new Queue();

    public PacketTypeHelper(object owner, Socket socket, object state) : base(owner, socket, state) {}

    // ---- key exchange slots (client name / server name); the base calls both ----
    public virtual void SetClientPublicValue(BigNumber value) {}
    public virtual void ReceiveClientPublicValue(BigNumber value) {}
    public virtual void SetServerPublicValue(BigNumber value) {}
    public virtual void ComputeClientSharedSecret() {}
    public virtual void ComputeSharedSecret() {}
    public virtual void SetPeerServerVersion(string version) {}
    public virtual void SetPeerClientVersion(string value) {}
    public virtual void SetOwnClientVersion(string version) {}
    public virtual void SetOwnServerVersion(string value) {}
    public virtual string GetOwnClientVersion() { return null; }
    public virtual string GetOwnServerVersion() { return null; }
    public virtual void SetOwnClientKexInit(byte[] kexInit) {}
    public virtual void SetOwnServerKexInit(byte[] value) {}
    public virtual void SetPeerServerKexInit(byte[] kexInit) {}
    public virtual void SetPeerClientKexInit(byte[] value) {}
    protected internal virtual string ChooseAlgorithm(string[] serverAlgorithms, string[] clientAlgorithms) { return null; }
    protected internal virtual string NegotiateAlgorithm(string[] supported, string[] requested) { return null; }
    protected internal virtual void StartKeyExchange(DataArgs packet) {}
    protected internal virtual void ProcessKeyExchangeInit(DataArgs packet) {}
    protected internal virtual void SendNewKeys() {}
    protected internal virtual void ReceiveNewKeys() {}
    protected internal virtual void OnNewKeysReceived() {}
    protected internal virtual void PerformConnect() { ExchangeVersionAndKeys(); }
    protected internal virtual void PerformHandshake() { ExchangeVersionAndKeys(); }
    /// <summary>
    /// Ready means connected with no key exchange under way.
    /// </summary>
    protected internal virtual bool IsReady() { return IsConnected() && !KexInProgress; }
    protected internal virtual bool CanOpenChannel() { return IsConnected() && !KexInProgress; }

    // ---- status and channel callbacks (client names, then server names) ----
    protected internal virtual void OnStatus(string message) {}
    protected internal virtual void LogMessage(string message) {}
    public virtual void NotifyError(int code, string description) {}
    public virtual void NotifyDisconnected(int code, string description) {}
    protected internal virtual void OnChannelOpened(SshChannel channel) {}
    protected internal virtual void OnChannelClosed(SshChannel channel) {}
    protected internal virtual void NotifyChannelClosed(SshChannel channel) {}
    protected internal virtual void OnChannelEof(SshChannel channel) {}
    protected internal virtual void NotifyChannelEnd(SshChannel channel) {}
    protected internal virtual void OnChannelData(SshChannel channel, DataArgs packet) {}
    protected internal virtual void NotifyChannelData(SshChannel channel, DataArgs packet) {}
    protected internal virtual void OnExtendedData(SshChannel channel, DataArgs args) {}
    protected internal virtual void OnChannelRequest(SshChannel channel, string requestType, DataArgs packet, bool[] processed) {}
    protected internal virtual void HandleChannelRequest(SshChannel channel, string requestType, DataArgs packet, bool[] accept) {}
    protected internal virtual void OnChannelRequested(SshChannel channel, string requestType, DataArgs packet) {}
    protected internal virtual void NotifyChannelRequested(SshChannel channel, string name, DataArgs packet) {}
    protected internal virtual void OnChannelOpenRequest(string channelType, string remoteChannel, byte[] info, bool[] accept) {}
    protected internal virtual void ValidateChannelOpen(string channelId, string channelType, byte[] extraData, bool[] accept) {}

    /// <summary>A window adjust from the peer: adds the bytes to the channel's send window.</summary>
    protected internal virtual void OnWindowAdjust(SshChannel channel, int length) { channel.AddRemoteWindow((uint)length); }

    private void ReportStatus(string text) { OnStatus(text); LogMessage(text); }

    // ---- options ----
    protected internal virtual string HandleOption(OptionReader option) {
      // Each branch answers a query with the current value and otherwise sets it; "" is returned
      // for settings and for unknown names.
      if (option.HasName("SSHKeyExchangeAlgorithms")) {
        if (option.IsQuery()) return string.Join(",", kexAlgorithms);
        // The value is a comma-separated list, and empty entries are dropped.
        kexAlgorithms = CertificateEncoding.SplitNonEmpty(option.GetValue(), ",", true);
      }
      else if (option.HasName("SSHPrivateKeyFile")) {
        // A PEM RSA private key file for public key authentication (a server's host key).
        if (option.IsQuery()) return SigningKey == null ? "" : CertificateEncoding.FromUtf8Bytes(SigningKey.GetStore());
        SetPrivateKey(new CertificateEntry(6, option.GetValue(), "", "*"));
      }
      else if (option.HasName("LogSSHPackets")) {
        if (option.IsQuery()) return "" + logPackets;
        logPackets = option.GetBoolean();
      }
      return "";
    }

    internal void SetPrivateKey(CertificateEntry key) { SigningKey = key; }
    internal void SetServerSide(bool server) { IsServerSide = server; }

    // ---- small accessors ----
    /// <summary>A new outgoing packet: five header bytes, then the message type.</summary>
    internal static DataArgs CreateMessage(int type) {
      DataArgs packet = new DataArgs();
      // The length and padding bytes stay zero here and WritePacket fills them in; for type 20 the
      // buffer holds 0,0,0,0,0,20 with Length 6.
      packet.WriteUInt32(0);
      packet.WriteByte(0);
      packet.WriteByte((byte)type);
      packet.TypeOffset = 5;
      return packet;
    }
    /// <summary>A packet's message type.</summary>
    internal static int GetMessageType(DataArgs message) { return message.Bytes[message.TypeOffset]; }
    /// <summary>The first of the client's algorithms that the server also lists, or null.</summary>
    internal static string FindCommonAlgorithm(string[] server, string[] client) {
      // The client's order wins: client aes128-ctr,aes256-ctr against server aes256-ctr,aes128-ctr
      // gives aes128-ctr.
      foreach (string c in client) foreach (string s in server) if (c == s) return c;
      return null;
    }
    /// <summary>Sets the own version line (the client's V_C or the server's V_S).</summary>
    public void SetOwnVersion(string version) {
      // Both slots get the value, so whichever side this object plays stores it.
      ownVersion = version;
      SetOwnClientVersion(version);
      SetOwnServerVersion(version);
    }
    /// <summary>The own version line.</summary>
    public string GetOwnVersion() { return ownVersion; }
    public void SetHostKeyAlgorithms(string[] algorithms) { hostKeyAlgorithms = algorithms; }
    public string[] GetHostKeyAlgorithms() { return hostKeyAlgorithms; }
    /// <summary>Sets K_S, the host key blob the exchange hash covers.</summary>
    public void SetHostKeyBlob(byte[] blob) { hostKeyBlob = blob; }
    public BigNumber GetServerPublicValue() { return ServerPublicValue; }
    public BigNumber GetClientPublicValue() { return ClientPublicValue; }
    public byte[] GetExchangeHash() { return exchangeHash; }
    public byte[] GetSessionId() { return sessionId; }
    /// <summary>1 when an RSA private key is held, else 0.</summary>
    public int GetPrivateKeyState() { return SigningKey != null && SigningKey.HasPrivateKey() ? 1 : 0; }
    public byte[] GetPublicKeyBlob() { return SigningKey == null ? null : SigningKey.GetSshPublicKey(); }
    public void SetWindowSize(int value) { window = value; }
    public void SetMaxPacketSize(int value) { maxPacket = value; }
    public int GetWindowSize() { return window; }
    public int GetMaxPacketSize() { return maxPacket; }
    public bool IsLoggingPackets() { return logPackets; }
    /// <summary>Channel keepalive requests are answered (with failure) while connected.</summary>
    public bool CanAnswerKeepalive() { return IsConnected(); }
    public Hashtable GetChannels() { return Channels; }
    /// <summary>Delayed compression is never negotiated (only "none" is offered).</summary>
    public void ThrowCompressionNotSupported() { throw new ScpException(1034, "zlib@openssh.com compression is not supported."); }
    public string ToHex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    public byte[] ParseHex(string hex) {
      // Two characters make one byte, and an odd trailing character is ignored; Convert.ToByte
      // throws on non-hex characters.
      byte[] bytes = new byte[hex.Length / 2];
      for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return bytes;
    }

    // ---- Diffie-Hellman ----
    /// <summary>Takes the secret exponent and publishes g^x mod p through both sides' slots.</summary>
    public void SetSecretExponent(BigNumber exponent) {
      // GroupPrime and GroupGenerator must be set first. The same public value goes to both slots
      // because only one side's slot is overridden.
      SecretExponent = exponent;
      BigNumber pub = GroupGenerator.ModPow(exponent, GroupPrime);
      SetClientPublicValue(pub);
      SetServerPublicValue(pub);
    }

    /// <summary>Sets up group 14 (RFC 3526, 2048 bits) for a plain exchange and a random exponent.</summary>
    public void InitializeGroup14() {
      // The group parameters replace any earlier ones. KexAlgorithm must already be negotiated,
      // because its suffix picks SHA-256 or SHA-1.
      GroupPrime = new BigNumber(KexUtil.GroupPrimes[1], 16);
      GroupGenerator = new BigNumber("2", 10);
      ExchangeHashAlgorithm = CryptoHelper.CreateHash(KexAlgorithm.EndsWith("sha256") ? "SHA256" : "SHA1");
      // 32 random bytes give a 256-bit exponent.
      SetSecretExponent(new BigNumber(CryptoHelper.GetRandomBytes(32)));
    }

    /// <summary>Computes K through both sides' slots, then the exchange hash H.</summary>
    public void ComputeExchangeHash() {
      // K is computed through whichever of the two slots this side overrides, before it is hashed.
      ComputeClientSharedSecret();
      ComputeSharedSecret();
      DataArgs hashInput = new DataArgs();
      // The order follows RFC 4253 section 8: V_C, V_S, I_C, I_S and K_S; then, for group exchange
      // (RFC 4419), the sizes, p and g; then e, f and K.
      hashInput.WriteString(ClientVersionLine);
      hashInput.WriteString(ServerVersionLine);
      hashInput.WriteString(ClientKexInit);
      hashInput.WriteString(ServerKexInit);
      hashInput.WriteString(hostKeyBlob);
      if (KexUtil.IsGroupExchange(KexAlgorithm)) {
        // The old request form carries only the preferred size, so only that size enters the hash.
        if (!OldGroupExchangeRequest) hashInput.WriteUInt32(MinGroupBits);
        hashInput.WriteUInt32(PreferredGroupBits);
        if (!OldGroupExchangeRequest) hashInput.WriteUInt32(MaxGroupBits);
        hashInput.WriteString(GroupPrime.ToByteArray());
        hashInput.WriteString(GroupGenerator.ToByteArray());
      }
      hashInput.WriteString(ClientPublicValue.ToByteArray());
      hashInput.WriteString(ServerPublicValue.ToByteArray());
      hashInput.WriteString(SharedSecret.ToByteArray());
      exchangeHash = ExchangeHashAlgorithm.ComputeHash(hashInput.ToArray());
      // Only the first exchange fixes the session id; later key exchanges keep it.
      if (sessionId == null) sessionId = exchangeHash;
    }

    /// <summary>Derives the keys of both directions (RFC 4253 section 7.2).</summary>
    public void DeriveKeys() {
      // The letters A to F select the IVs, keys and MAC keys per RFC 4253 section 7.2. The IV size
      // of 16 is the AES block size of both offered ciphers.
      ClientToServerIv = DeriveKey('A', 16);
      ServerToClientIv = DeriveKey('B', 16);
      ClientToServerKey = DeriveKey('C', CryptoHelper.GetKeyLength(ClientToServerCipher));
      ServerToClientKey = DeriveKey('D', CryptoHelper.GetKeyLength(ServerToClientCipher));
      ClientToServerMacKey = DeriveKey('E', CryptoHelper.GetKeyLength(ClientToServerMac));
      ServerToClientMacKey = DeriveKey('F', CryptoHelper.GetKeyLength(ServerToClientMac));
    }

    private byte[] DeriveKey(char letter, int length) {
      DataArgs hashInput = new DataArgs();
      // HASH(K || H || letter || session_id), with K written as a length-prefixed string.
      hashInput.WriteString(SharedSecret.ToByteArray());
      hashInput.WriteBytes(exchangeHash);
      hashInput.WriteByte((byte)letter);
      hashInput.WriteBytes(sessionId);
      byte[] key = ExchangeHashAlgorithm.ComputeHash(hashInput.ToArray());
      // A key that is too short is extended by HASH(K || H || key so far) until it is long enough.
      // SHA-1's 20 bytes need one extra round for a 32-byte key, giving 40 bytes before fitting.
      while (key.Length < length) {
        DataArgs more = new DataArgs();
        more.WriteString(SharedSecret.ToByteArray());
        more.WriteBytes(exchangeHash);
        more.WriteBytes(key);
        byte[] next = ExchangeHashAlgorithm.ComputeHash(more.ToArray());
        byte[] joined = new byte[key.Length + next.Length];
        Buffer.BlockCopy(key, 0, joined, 0, key.Length);
        Buffer.BlockCopy(next, 0, joined, key.Length, next.Length);
        key = joined;
      }
      // The length passed to Fit is never below 1.
      return CryptoHelper.Fit(key, Math.Max(length, 1));
    }

    /// <summary>Switches outgoing packets to the new cipher and MAC.</summary>
    public void SetOutgoingCipher(string cipher, byte[] key, byte[] iv, string mac, byte[] macKey, string compression) {
      // Taking sendLock means no packet is framed with a mix of old and new keys.
      lock (sendLock) {
        sendCipher = new CryptoHelper.Ctr(cipher, key, iv);
        sendMac = CryptoHelper.CreateMac(mac, macKey);
      }
    }

    /// <summary>Switches incoming packets to the new cipher and MAC.</summary>
    public void SetIncomingCipher(string cipher, byte[] key, byte[] iv, string mac, byte[] macKey, string compression) {
      // Only the receive path uses these, and no lock is taken.
      recvCipher = new CryptoHelper.Ctr(cipher, key, iv);
      recvMac = CryptoHelper.CreateMac(mac, macKey);
    }

    /// <summary>Signs data with the held key and adds the signature blob: a server signs H under the
    /// negotiated host key algorithm, a client signs its request with "ssh-rsa".</summary>
    public void AppendSignature(DataArgs packet, byte[] data) {
      // Only a server under a negotiated rsa-sha2 algorithm signs with it; every other case uses
      // ssh-rsa.
      string algorithm = IsServerSide && HostKeyAlgorithm.StartsWith("rsa-sha2-") ? HostKeyAlgorithm : "ssh-rsa";
      RSA rsa = SigningKey.GetRsa();
      DataArgs sig = new DataArgs();
      sig.WriteString(algorithm);
      sig.WriteString(CryptoHelper.SignRsa(rsa.ExportParameters(true), data, CryptoHelper.GetSignatureHashName(algorithm)));
      // The signature blob is string(algorithm) followed by string(signature), and the whole blob
      // is written as one string.
      packet.WriteString(sig.ToArray());
    }

    // ---- handshake ----
    /// <summary>Version exchange and the first key exchange, up to state 4.</summary>
    private void ExchangeVersionAndKeys() {
      SetOwnVersion(ownVersion);
      // The version line is written raw, before any packet framing.
      WriteRaw(Encoding.ASCII.GetBytes(ownVersion + "\r\n"), 0, ownVersion.Length + 2);
      string peer;
      do {
        int at;
        // The deadline is Timeout seconds, or one hour when no timeout is set, and it restarts for
        // each line.
        DateTime end = DateTime.Now.AddSeconds(Timeout > 0 ? Timeout : 3600);
        while ((at = IndexOfInput(RemoteLineEnd)) < 0) {
          if (ReadInput(200) < 0) throw new ScpException(1001, "Connection closed during the version exchange.");
          if (DateTime.Now > end) throw new ScpException(301, "Timeout while waiting for the peer's version.");
        }
        // Lines that do not start with "SSH-" are skipped, since RFC 4253 lets a server send other
        // lines first; TakeInput includes the line end, which is trimmed.
        peer = Encoding.UTF8.GetString(TakeInput(at + 1)).TrimEnd('\r', '\n');
      } while (!peer.StartsWith("SSH-"));
      SetLineMode(false);
      // SSH-1.99 marks a peer that also speaks version 2, so both prefixes are accepted.
      if (!peer.StartsWith("SSH-2.0-") && !peer.StartsWith("SSH-1.99-")) throw new ScpException(1034, "Unsupported protocol version: " + peer + ".");
      ReportStatus("Remote host version: " + peer);
      OnConnectionStatus("RemoteVersion", 0, peer, "");
      SetPeerServerVersion(peer);
      SetPeerClientVersion(peer);
      KexState = 0;
      SendKexInit();
      // Both sides send KEXINIT at once. The loop dispatches until the peer's NEWKEYS sets
      // KexState to 4.
      while (KexState != 4) {
        DataArgs message = WaitForPacket();
        Dispatch(message);
      }
    }

    private void SendKexInit() {
      DataArgs kexInit = CreateMessage(20);
      // 16 random cookie bytes come first. Then follow the ten name-lists in RFC 4253 order: key
      // exchange, host key, ciphers, MACs and compression for each direction, and two empty
      // language lists.
      kexInit.WriteBytes(CryptoHelper.GetRandomBytes(16));
      kexInit.WriteString(string.Join(",", kexAlgorithms));
      kexInit.WriteString(string.Join(",", hostKeyAlgorithms));
      foreach (string[] list in new string[][] { Ciphers, Ciphers, Macs, Macs, None, None }) kexInit.WriteString(string.Join(",", list));
      kexInit.WriteString("");
      kexInit.WriteString("");
      // first_kex_packet_follows is false and the reserved word is zero.
      kexInit.WriteBoolean(false);
      kexInit.WriteUInt32(0);
      // The payload from the type byte on, without the five header bytes, is the I_C or I_S of the
      // exchange hash.
      ownKexInit = kexInit.GetBytes(5);
      SetOwnClientKexInit(ownKexInit);
      SetOwnServerKexInit(ownKexInit);
      // From here on, packets other than key exchange packets wait in WritePacket until NEWKEYS
      // arrives.
      KexInProgress = true;
      WritePacket(kexInit, true);
    }

    private string PickAlgorithm(string what, string[] own, string[] peer) {
      // The lists are put into server and client order by side, because the client's preference
      // decides.
      string[] server = IsServerSide ? own : peer, client = IsServerSide ? peer : own;
      // Subclass overrides are asked first, and NegotiateAlgorithm takes the client list first.
      // The first common algorithm is the fallback.
      string chosen = ChooseAlgorithm(server, client) ?? NegotiateAlgorithm(client, server) ?? FindCommonAlgorithm(server, client);
      if (chosen == null) throw new ScpException(1034, "No common " + what + " algorithm. Server offers: " + string.Join(",", server) + ".");
      return chosen;
    }

    private void ReceiveKexInit(DataArgs message) {
      // A KEXINIT on a keyed connection means the peer has started a key exchange, so the own
      // KEXINIT must go out first.
      if (KexState == 4) {
        KexState = 0;
        SendKexInit();
      }
      // Received packets start at the type byte, so the whole array is the peer's I_C or I_S.
      byte[] peerInit = message.ToArray();
      SetPeerServerKexInit(peerInit);
      SetPeerClientKexInit(peerInit);
      message.ReadBytes(16);
      string[][] lists = new string[10][];
      for (int i = 0; i < 10; i++) lists[i] = CertificateEncoding.SplitNonEmpty(message.ReadString(), ",", true);
      FirstKexPacketFollows = message.ReadBoolean();
      KexAlgorithm = PickAlgorithm("key exchange", kexAlgorithms, lists[0]);
      HostKeyAlgorithm = PickAlgorithm("host key", hostKeyAlgorithms, lists[1]);
      // Lists 2 and 4 are client to server and 3 and 5 server to client. A client sends with list
      // 2, a server with list 3.
      string encOut = PickAlgorithm("cipher", Ciphers, lists[IsServerSide ? 3 : 2]), encIn = PickAlgorithm("cipher", Ciphers, lists[IsServerSide ? 2 : 3]);
      string macOut = PickAlgorithm("MAC", Macs, lists[IsServerSide ? 5 : 4]), macIn = PickAlgorithm("MAC", Macs, lists[IsServerSide ? 4 : 5]);
      // Compression must agree on none or negotiation fails; the language lists are read but not
      // negotiated.
      PickAlgorithm("compression", None, lists[6]);
      PickAlgorithm("compression", None, lists[7]);
      ClientToServerCipher = IsServerSide ? encIn : encOut;
      ServerToClientCipher = IsServerSide ? encOut : encIn;
      ClientToServerMac = IsServerSide ? macIn : macOut;
      ServerToClientMac = IsServerSide ? macOut : macIn;
      ReportStatus("Negotiated " + KexAlgorithm + ", " + HostKeyAlgorithm + ", " + ClientToServerCipher + "/" + ServerToClientCipher + ", " + ClientToServerMac + "/" + ServerToClientMac + ".");
      KexState = 1;
      // Each hook reads the KEXINIT from just after the type byte.
      message.Position = 1;
      StartKeyExchange(message);
      message.Position = 1;
      ProcessKeyExchangeInit(message);
    }

    // ---- packets ----
    /// <summary>Sends a packet (the bool marks key exchange packets, which may go while others wait).</summary>
    public void WritePacket(DataArgs message, bool kex) {
      if (!kex) {
        // Other packets wait for the key exchange to finish. On the pump thread, or when there is
        // none, this thread must read and dispatch packets itself, or NEWKEYS would never arrive.
        // Other threads wait on StateLock in 50 ms steps.
        while (KexInProgress && IsConnected()) {
          if (GetPumpThread() == System.Threading.Thread.CurrentThread || GetPumpThread() == null) Dispatch(WaitForPacket());
          else lock (StateLock) System.Threading.Monitor.Wait(StateLock, 50);
        }
      }
      lock (sendLock) {
        // Padding rounds the packet to the block size, 8 before encryption and 16 after, with at
        // least 4 padding bytes. A 10-byte payload unencrypted gives 15 mod 8 = 7 and pad 1,
        // raised to 9, so the packet is 24 bytes with 20 in the length field.
        int payload = message.Length - 5, block = sendCipher == null ? 8 : 16;
        int pad = block - (5 + payload) % block;
        if (pad < 4) pad += block;
        byte[] packet = new byte[5 + payload + pad];
        Buffer.BlockCopy(message.Bytes, 5, packet, 5, payload);
        Buffer.BlockCopy(CryptoHelper.GetRandomBytes(pad), 0, packet, 5 + payload, pad);
        packet[0] = (byte)((packet.Length - 4) >> 24); packet[1] = (byte)((packet.Length - 4) >> 16);
        packet[2] = (byte)((packet.Length - 4) >> 8); packet[3] = (byte)(packet.Length - 4);
        packet[4] = (byte)pad;
        // The MAC covers the sequence number and the unencrypted packet, and it is written after
        // the encrypted packet without encryption.
        byte[] mac = null;
        if (sendMac != null) mac = ComputeMac(sendMac, sendSeq, packet, packet.Length);
        if (sendCipher != null) sendCipher.Transform(packet, 0, packet.Length);
        // The sequence number counts every packet, including those sent before encryption starts.
        sendSeq++;
        WriteRaw(packet, 0, packet.Length);
        if (mac != null) WriteRaw(mac, 0, mac.Length);
      }
      if (logPackets) ReportStatus("Sent packet type " + GetMessageType(message) + ", " + (message.Length - 5) + " bytes.");
    }

    public void WritePacket(DataArgs message) { WritePacket(message, false); }

    private static byte[] ComputeMac(HMAC mac, uint seq, byte[] packet, int length) {
      byte[] sequence = { (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq };
      // Initialize resets the HMAC so each packet's MAC starts fresh under the same key.
      mac.Initialize();
      mac.TransformBlock(sequence, 0, 4, null, 0);
      mac.TransformFinalBlock(packet, 0, length);
      return mac.Hash;
    }

    /// <summary>Parses one packet from the input buffer, or null when it is not complete yet.</summary>
    private DataArgs ParsePacket() {
      int block = recvCipher == null ? 8 : 16;
      // The first block alone reveals the length. It is decrypted once and held until the rest
      // arrives.
      if (firstBlock == null) {
        if (InputLength < block) return null;
        firstBlock = TakeInput(block);
        if (recvCipher != null) recvCipher.Transform(firstBlock, 0, block);
      }
      int length = CertificateEncoding.ReadInt32BigEndian(firstBlock, 0);
      // Lengths under 5 or over 262144 + 1024 are treated as corrupt.
      if (length < 5 || length > 262144 + 1024) throw new ScpException(1105, "Invalid packet length " + length + ".");
      int macLength = recvMac == null ? 0 : recvMac.HashSize / 8;
      // rest is what follows the first block: a length field of 28 with 16-byte blocks means 32
      // bytes in all, 16 of them still to come.
      int rest = 4 + length - block;
      if (InputLength < rest + macLength) return null;
      byte[] packet = new byte[4 + length];
      Buffer.BlockCopy(firstBlock, 0, packet, 0, block);
      Buffer.BlockCopy(TakeInput(rest), 0, packet, block, rest);
      if (recvCipher != null) recvCipher.Transform(packet, block, rest);
      firstBlock = null;
      if (recvMac != null) {
        if (!CertificateEncoding.BytesEqual(ComputeMac(recvMac, recvSeq, packet, packet.Length), TakeInput(macLength))) throw new ScpException(1105, "Packet MAC check failed.");
      }
      recvSeq++;
      // The payload runs from the type byte for length - 1 - padding bytes. Position 1 lets
      // handlers read right after the type, and TypeOffset stays 0.
      DataArgs message = new DataArgs(packet, 5, length - 1 - packet[4]);
      message.Position = 1;
      if (logPackets) ReportStatus("Received packet type " + GetMessageType(message) + ", " + message.Length + " bytes.");
      return message;
    }

    /// <summary>Waits for the next packet; throws on timeout or when the connection is gone.</summary>
    internal DataArgs WaitForPacket() {
      DateTime start = DateTime.Now;
      while (true) {
        DataArgs message = ParsePacket();
        if (message != null) return message;
        if (ReadInput(200) < 0 || !IsConnected()) throw new ScpException(1001, "Encountered error while waiting for packet: server disconnected.");
        // A TimeoutStart later than this call's start restarts the clock.
        DateTime from = TimeoutStart > start ? TimeoutStart : start;
        if (Timeout > 0 && (DateTime.Now - from).TotalSeconds > Timeout) throw new ScpException(301, "Timeout while waiting for packet.");
      }
    }

    internal override bool DispatchInput() {
      DataArgs message = ParsePacket();
      if (message == null) return false;
      Dispatch(message);
      return true;
    }

    /// <summary>Hands a packet to HandleMessage; unknown messages are answered with UNIMPLEMENTED.</summary>
    private void Dispatch(DataArgs message) {
      try {
        // An unknown message is answered with UNIMPLEMENTED carrying its sequence number.
        // ParsePacket has already counted it, hence recvSeq - 1.
        if (!HandleMessage(message)) {
          DataArgs unimplemented = CreateMessage(3);
          unimplemented.WriteUInt32((int)(recvSeq - 1));
          WritePacket(unimplemented);
        }
      }
      catch (ScpException e) {
        // Errors with these codes drop the connection state before the exception goes on; other
        // errors leave the connection up.
        if (e.GetCode() == 1030 || e.GetCode() == 1031 || e.GetCode() == 1034 || e.GetCode() == 1105 || e.GetCode() == 13003) SetConnectionState(false);
        throw;
      }
    }

    /// <summary>Reads packets until one of the given types arrives (any type when none are given);
    /// the others are handled on the way.</summary>
    public DataArgs SendAndWait(DataArgs send, byte[] types) {
      if (send != null) WritePacket(send);
      while (true) {
        DataArgs message = WaitForPacket();
        // With no types, the next packet is returned without being dispatched; otherwise packets
        // that do not match are handled as they come, so events keep flowing during the wait.
        if (types.Length == 0) return message;
        if (Array.IndexOf(types, (byte)GetMessageType(message)) >= 0) return message;
        Dispatch(message);
      }
    }

    public DataArgs WaitForMessage(int type) { return SendAndWait(null, new byte[] { (byte)type }); }
    public DataArgs SendAndWait(DataArgs send, int type) { return SendAndWait(send, new byte[] { (byte)type }); }

    /// <summary>Requests a service and waits for its acceptance.</summary>
    public void RequestServiceAndWait(string service) {
      ReportStatus("Requesting service \"" + service + "\".");
      DataArgs request = CreateMessage(5);
      request.WriteString(service);
      // Type 5 is SERVICE_REQUEST and type 6 is SERVICE_ACCEPT.
      SendAndWait(request, new byte[] { 6 });
    }

    /// <summary>Sends DISCONNECT with a reason code and closes.</summary>
    public void SendDisconnectAndClose(int reason, string description) {
      try {
        DataArgs disconnect = CreateMessage(1);
        disconnect.WriteUInt32(reason);
        disconnect.WriteString(description);
        disconnect.WriteString("");
        // Sent as a key exchange packet so it does not wait behind a running key exchange; send
        // failures are ignored so the socket is still closed.
        WritePacket(disconnect, true);
      }
      catch (ScpException) {}
      CloseSocket(reason, description);
    }

    public override void SetConnectionState(bool up) {
      // DISCONNECT goes out only on a fully keyed connection; reason 11 is disconnect by
      // application in RFC 4253.
      if (!up && IsConnected() && KexState == 4) SendDisconnectAndClose(11, "Disconnected by application.");
      base.SetConnectionState(up);
      // After a drop the transport forgets its keys, counters, session id and channels, so a new
      // connection starts in plain text.
      if (!up) ResetTransport();
    }

    private void ResetTransport() {
      sendCipher = recvCipher = null;
      sendMac = recvMac = null;
      sendSeq = recvSeq = 0;
      firstBlock = null;
      sessionId = null;
      KexState = 0;
      KexInProgress = false;
      Channels.Clear();
    }

    internal override void RaiseDisconnectedEvents(int code, string text) {
      base.RaiseDisconnectedEvents(code, text);
      NotifyDisconnected(code, text);
    }

    internal override void RaiseErrorEvents(int code, string text) {
      base.RaiseErrorEvents(code, text);
      NotifyError(code, text);
    }

    /// <summary>Closes the connection and clears its state.</summary>
    public void CloseAndClearError() {
      SetConnectionState(false);
      ClearPendingError();
    }

    /// <summary>Closes the connection.</summary>
    public void CloseConnection() { SetConnectionState(false); }

    // ---- messages ----
    protected internal virtual bool HandleMessage(DataArgs message) {
      SshChannel channel;
      switch (GetMessageType(message)) {
        // 1 is DISCONNECT and closes at once; 2 IGNORE, 4 DEBUG and 7 EXT_INFO are accepted and
        // dropped.
        case 1: {
          int reason = message.ReadUInt32();
          string text = message.ReadString();
          ReportStatus("Disconnect from peer: " + text);
          CloseSocket(reason, text);
          return true;
        }
        case 2: case 4: case 7: return true;
        case 3: ReportStatus("Peer did not implement packet " + message.ReadUInt32() + "."); return true;
        case 20: ReceiveKexInit(message); return true;
        // NEWKEYS: after the two subclass hooks, KexState 4 and the cleared KexInProgress release
        // the packets held in WritePacket.
        case 21:
          ReceiveNewKeys();
          OnNewKeysReceived();
          KexState = 4;
          KexInProgress = false;
          WakeWaiters();
          return true;
        // A global request is refused with REQUEST_FAILURE (82) when the peer wants a reply.
        case 80: {
          message.ReadString();
          if (message.ReadBoolean()) WritePacket(CreateMessage(82));
          return true;
        }
        case 81: case 82: return true;
        case 90: HandleChannelOpen(message); return true;
      }
      // Types 91 to 100 are channel messages; anything else that reaches here is unknown.
      if (GetMessageType(message) < 91 || GetMessageType(message) > 100) return false;
      // The first field is the recipient channel, which is the local number. Messages for unknown
      // channels are dropped.
      channel = ChannelRegistry.Get(Channels, "" + message.ReadUInt32());
      if (channel == null) return true;
      switch (GetMessageType(message)) {
        // OPEN_CONFIRMATION carries the sender channel, the initial window (unsigned) and the
        // maximum packet size.
        case 91: channel.SetRemoteParameters(message.ReadUInt32(), (uint)message.ReadUInt32(), message.ReadUInt32()); return true;
        case 93: OnWindowAdjust(channel, message.ReadUInt32()); return true;
        // The data length is peeked without moving Position, and Position is restored so both
        // hooks read the same string from its start.
        case 94: {
          int at = message.Position;
          int length = message.GetUInt32At(at);
          ConsumeReceiveWindow(channel, length);
          OnChannelData(channel, message);
          message.Position = at;
          NotifyChannelData(channel, message);
          return true;
        }
        case 95: {
          // Extended data has a 32-bit type code before the string, so its length sits four bytes
          // further on.
          ConsumeReceiveWindow(channel, message.GetUInt32At(message.Position + 4));
          OnExtendedData(channel, message);
          return true;
        }
        case 96:
          OnChannelEof(channel);
          NotifyChannelEnd(channel);
          return true;
        // CLOSE is answered with a CLOSE unless one was already sent, and the channel leaves the
        // registry before the hooks run.
        case 97:
          channel.Closed = true;
          SendClose(channel);
          Channels.Remove("" + channel.GetLocalNumber());
          OnChannelClosed(channel);
          NotifyChannelClosed(channel);
          return true;
        case 98: {
          string type = message.ReadString();
          bool wantReply = message.ReadBoolean();
          int at = message.Position;
          // Hooks set reply[0] to accept. It starts false, so a request nobody handles gets
          // FAILURE.
          bool[] reply = { false };
          OnChannelRequest(channel, type, message, reply);
          message.Position = at;
          HandleChannelRequest(channel, type, message, reply);
          // A reply goes out only when the peer wants one and the channel is not closing; 99 is
          // SUCCESS and 100 is FAILURE.
          if (wantReply && !channel.CloseSent) {
            DataArgs response = CreateMessage(reply[0] ? 99 : 100);
            response.WriteUInt32(channel.GetRemoteNumber());
            WritePacket(response);
          }
          message.Position = at;
          OnChannelRequested(channel, type, message);
          message.Position = at;
          NotifyChannelRequested(channel, type, message);
          return true;
        }
      }
      // The remaining channel types in range, such as OPEN_FAILURE and request replies, need no
      // work here.
      return true;
    }

    /// <summary>Counts received channel data against the local window and tops it up at half.</summary>
    private void ConsumeReceiveWindow(SshChannel channel, int length) {
      channel.AddLocalWindow(-length);
      // Once the local window drops below half the configured size, it is topped back to full:
      // with 2097152, a window of 1000000 gets 1097152 added.
      if (channel.GetLocalWindow() < GetWindowSize() / 2 && !channel.CloseSent) {
        int add = GetWindowSize() - channel.GetLocalWindow();
        channel.AddLocalWindow(add);
        DataArgs adjust = CreateMessage(93);
        adjust.WriteUInt32(channel.GetRemoteNumber());
        adjust.WriteUInt32(add);
        WritePacket(adjust);
      }
    }

    /// <summary>A channel open request from the peer (the client's side; a server overrides this).</summary>
    protected internal virtual void HandleChannelOpen(DataArgs packet) {
      string type = packet.ReadString();
      int sender = packet.ReadUInt32();
      // The peer's window is unsigned, so it is read into a long.
      long peerWindow = (uint)packet.ReadUInt32();
      int peerMax = packet.ReadUInt32();
      bool[] accept = { false };
      OnChannelOpenRequest(type, "" + sender, packet.GetBytes(packet.GetPosition()), accept);
      if (!accept[0]) {
        // The refusal is addressed to the peer's sender number, because no local channel exists.
        DataArgs failure = CreateMessage(92);
        failure.WriteUInt32(sender);
        failure.WriteUInt32(1);
        failure.WriteString("Channel open refused.");
        failure.WriteString("");
        WritePacket(failure);
        return;
      }
      // On acceptance, a local channel is created, linked to the peer's number, window and packet
      // size, and confirmed with its own numbers.
      SshChannel channel = CreateChannel(type);
      channel.SetRemoteParameters(sender, peerWindow, peerMax);
      DataArgs ok = CreateMessage(91);
      ok.WriteUInt32(sender);
      ok.WriteUInt32(channel.GetLocalNumber());
      ok.WriteUInt32(channel.GetLocalWindow());
      ok.WriteUInt32(channel.GetLocalMaxPacket());
      WritePacket(ok);
      OnChannelOpened(channel);
    }

    // ---- channels ----
    /// <summary>Makes a channel object with a free local number and registers it.</summary>
    public virtual SshChannel CreateChannel(string channelType) {
      // Numbers still in use are skipped, and the counter moves past the chosen one, so no number
      // is reused while a channel holds it.
      int number = ChannelCounter;
      while (Channels.ContainsKey("" + number)) number++;
      ChannelCounter = number + 1;
      SshChannel channel = new SshChannel(this, channelType, "" + number);
      // The local window and packet size come from the current connection settings.
      channel.SetLocalParameters(number, GetWindowSize(), GetMaxPacketSize());
      ChannelRegistry.Set(Channels, "" + number, channel);
      return channel;
    }

    /// <summary>Opens a channel of the given type and waits for the peer's answer.</summary>
    public SshChannel OpenChannel(string channelType, byte[] extra) {
      SshChannel channel = CreateChannel(channelType);
      ReportStatus("Opening \"" + channelType + "\" channel [" + channel.GetLocalNumber() + "].");
      DataArgs open = CreateMessage(90);
      open.WriteString(channelType);
      open.WriteUInt32(channel.GetLocalNumber());
      open.WriteUInt32(channel.GetLocalWindow());
      open.WriteUInt32(channel.GetLocalMaxPacket());
      // Type-specific data goes after the four standard fields.
      if (extra != null) open.WriteBytes(extra);
      DataArgs reply = SendAndWait(open, new byte[] { 91, 92 });
      if (GetMessageType(reply) == 92) {
        // A refused channel is removed from the registry before the error is thrown.
        Channels.Remove("" + channel.GetLocalNumber());
        reply.ReadUInt32();
        int reason = reply.ReadUInt32();
        throw new ScpException(1033, "Could not open channel (" + reason + "): " + reply.ReadString());
      }
      // Skips the recipient number, which is the local one.
      reply.ReadUInt32();
      channel.SetRemoteParameters(reply.ReadUInt32(), (uint)reply.ReadUInt32(), reply.ReadUInt32());
      OnChannelOpened(channel);
      return channel;
    }

    public SshChannel OpenChannel(string channelType) { return OpenChannel(channelType, null); }

    /// <summary>Opens a session channel, with a terminal when pty is nonzero, and runs command in it.</summary>
    public SshChannel OpenExecChannel(string command, int pty, string term, int dpyWindow) {
      SshChannel channel = OpenChannel("session");
      // Both calls cast to SshClient, so this works only on a client object; the terminal is 24
      // rows by 80 columns.
      if (pty != 0) ((SshClient)this).OpenPseudoTerminal(channel, term, 24, 80, false, "\0");
      ((SshClient)this).StartChannelService(channel, "exec", command);
      return channel;
    }

    /// <summary>The channel with the given local number.</summary>
    public SshChannel GetChannel(string number) {
      SshChannel channel = ChannelRegistry.Get(Channels, number);
      if (channel == null) throw new ScpException(1033, "No such channel: " + number + ".");
      return channel;
    }

    public void WriteChannelData(SshChannel channel, byte[] data) { SendChannelData(channel, data, 0, data.Length); }
    public void WriteChannelData(SshChannel channel, byte[] data, int offset, int length) { SendChannelData(channel, data, offset, length); }

    /// <summary>Sends channel data within the peer's window and packet size, waiting for window when needed.</summary>
    protected internal virtual void SendChannelData(SshChannel channel, byte[] data, int offset, int length) {
      while (length > 0) {
        // With no window left, packets are dispatched until a window adjust arrives; it fails if
        // the channel closes or the connection drops.
        while (channel.GetRemoteWindow() <= 0) {
          if (channel.Closed || !IsConnected()) throw new ScpException(1001, "Channel closed while sending.");
          Dispatch(WaitForPacket());
        }
        // Each chunk is limited by the data left, the peer's window and its maximum packet less 64
        // bytes for headers, and is never below 1. With a maximum packet of 32768, a window of
        // 100000 and 50000 bytes to send, the first chunk is 32704.
        int chunk = (int)Math.Min(Math.Min(length, channel.GetRemoteWindow()), Math.Max(channel.GetRemoteMaxPacket() - 64, 1));
        DataArgs dataPacket = CreateMessage(94);
        dataPacket.WriteUInt32(channel.GetRemoteNumber());
        dataPacket.WriteString(data, offset, chunk);
        WritePacket(dataPacket);
        channel.UseRemoteWindow(chunk);
        offset += chunk;
        length -= chunk;
      }
    }

    /// <summary>Sends EOF on a channel once.</summary>
    internal void SendEof(SshChannel channel) {
      // Once EOF or CLOSE has been sent, no further EOF goes out.
      if (channel.EofSent || channel.CloseSent) return;
      channel.EofSent = true;
      DataArgs eof = CreateMessage(96);
      eof.WriteUInt32(channel.GetRemoteNumber());
      WritePacket(eof);
    }

    /// <summary>Sends CLOSE on a channel once.</summary>
    public void SendClose(SshChannel channel) {
      // Nothing is sent once the connection is down.
      if (channel.CloseSent || !IsConnected()) return;
      channel.CloseSent = true;
      DataArgs close = CreateMessage(97);
      close.WriteUInt32(channel.GetRemoteNumber());
      WritePacket(close);
    }
  }
}

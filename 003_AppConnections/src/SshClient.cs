/*
 * Runs the client side of an SSH connection on top of the PacketTypeHelper transport: it performs
 * Diffie-Hellman key exchange with either a fixed group or a negotiated group, checks the server's
 * host key, authenticates the user, and then serves channel, terminal and subsystem requests.
 * Connect calls ChangeConnection, which calls PerformConnect. The base handshake then feeds
 * incoming packets to HandleMessage, and while KexState is not 4 these go to
 * HandleKeyExchangeMessage, which calls ProcessGroupParameters and VerifyKeyExchangeReply in
 * order. AuthenticateUser runs last. Settings come from setters and named options in HandleOption.
 * Status, prompts and host-key decisions go out through the owner's IConnectionEvents and
 * IAuthEvents callbacks.
 */
using System;
using System.Collections;

namespace App.Connections
{
  internal class SshClient : PacketTypeHelper {

    /// <summary>
    /// Passed to GssapiContext.ProcessToken as the delegation flag on every GSS-API token round.
    /// </summary>
    private bool kerberosDelegation = true;
  
    private bool allowRejectedSignature = false;
  
    /// <summary>
    /// Handed unchanged to KexUtil.GetMechanismOids to build the mechanism list offered in
    /// gssapi-with-mic requests.
    /// </summary>
    private int gssapiMechanisms = 0;

    /// <summary>
    /// Chooses the first authentication request: when true it names the "none" method, and when
    /// false it sends an empty method name followed by a false boolean.
    /// </summary>
    private bool useNone = true;

    /// <summary>
    /// When true, each method is marked in AuthenticateUser's alreadyTried array after one attempt,
    /// so a partial-success reply cannot send the loop back to the same method.
    /// </summary>
    private bool doNotRepeatAuthMethods = true;

    /// <summary>
    /// Null or empty makes gssapi-with-mic look up the default realm from the GSS context. Setting
    /// it through the KerberosRealm option accepts null.
    /// </summary>
    private string kerberosRealm = null;

    /// <summary>
    /// Read by AuthenticateUser: 6 selects the custom-auth loop ahead of every other method, and 5
    /// is required before gssapi-with-mic is tried. Other values leave only public key, password
    /// and keyboard-interactive.
    /// </summary>
    private int authenticationType = 2;

    /// <summary>
    /// A comma-separated list. Each entry is compared case-insensitively with the colon-grouped
    /// fingerprint built in VerifyKeyExchangeReply.
    /// </summary>
    private string acceptedFingerprints = "";

    /// <summary>
    /// Expected to hold a key line of exactly three space-separated fields, which ParseKeyLine
    /// requires. Its decoded bytes are compared with the CA key taken from a host certificate.
    /// </summary>
    private string serverCaKey = "";

    /// <summary>
    /// A key line whose decoded blob and first field replace the client's own public key blob and
    /// algorithm name in publickey authentication.
    /// </summary>
    private string signedCert = "";

    private string userName = "";

    private string userPassword = "";

    /// <summary>
    /// The starting accept value for a new host key. A configured trusted key or the authentication
    /// event can still override it.
    /// </summary>
    private bool acceptAnyHostKey = false;

    /// <summary>
    /// Compared by public key, not by raw bytes, with the first host key a connection receives.
    /// </summary>
    private CertificateEntry trustedHostKey = null;

    /// <summary>
    /// Null until the first key exchange on a connection finishes. Any later exchange on that
    /// connection must present the same public key.
    /// </summary>
    private CertificateEntry serverHostKey = null;

    private IAuthEvents authEvents = null;

    private IConnectionEvents connectionEvents = null;


    /// <summary>
    /// Checks the owner separately against each event interface, so an owner that implements both
    /// receives connection and authentication callbacks.
    /// </summary>
    public SshClient(Object owner, Object state) : 
        base(owner, null, state) {
      if (owner is IConnectionEvents) {
        this.connectionEvents = (IConnectionEvents)owner;
      }
      if (owner is IAuthEvents) {
        this.authEvents = (IAuthEvents)owner;
      }

      this.SetOwnVersion("SSH-2.0-IP*Works! SSH Client v9.0");
      // The default preferred size, which SendGroupKeyExchangeInit sends between the fixed bounds
      // 1024 and 8192. At 1024 it equals the minimum.
      this.PreferredGroupBits = 1024;

    }

    /// <summary>
    /// Only the interfaces the target implements are replaced. An interface it lacks keeps its
    /// previous target, and ClearEventTargets is the way to drop both.
    /// </summary>
    public override void SetEventTarget(Object target) {
      if (target is IConnectionEvents) {
        this.connectionEvents = (IConnectionEvents)target;
      }

      if (target is IAuthEvents) {
        this.authEvents = (IAuthEvents)target;
      }
      base.SetEventTarget(target);
    }

    public override void ClearEventTargets() { 
      this.connectionEvents = null;
      this.authEvents = null;
      base.ClearEventTargets();
    }

    public CertificateEntry GetTrustedHostKey() {
      return trustedHostKey;
    }

    public bool IsAnyHostKeyAccepted() {
      return acceptAnyHostKey;
    }

    public string GetUsername() {
      return userName;
    }

    public string GetPassword() {
      return this.userPassword;
    }

    public int GetAuthenticationType() {
      return authenticationType;
    }

    public int GetGssapiMechanisms() {
      return gssapiMechanisms;
    }

    public string GetServerCaKey() {
      return serverCaKey;
    }

    public void SetTrustedHostKey(CertificateEntry newValue) {
      trustedHostKey = newValue;
    }

    public void SetAcceptAnyHostKey(bool newValue) {
      acceptAnyHostKey = newValue;
    }

    public void SetUsername(string newValue) {
      userName = newValue;
    }

    public void SetPassword(string newValue) {
      userPassword = newValue;
    }

    public void SetAuthenticationType(int newValue) {
      authenticationType = newValue;
    }

    public void SetGssapiMechanisms(int newValue) {
      gssapiMechanisms = newValue;
    }

    public void SetServerCaKey(string newValue) {
      serverCaKey = newValue;

      string[] supportedAlgs = GetHostKeyAlgorithms();
      ArrayList reordered = new ArrayList();
      if (!CertificateEncoding.IsNullOrEmpty(newValue)) reordered.Add("ssh-rsa-cert-v01@openssh.com");
      for(int i = 0; i < supportedAlgs.Length; i ++) {
        string algorithm = supportedAlgs[i];
        // Drops the certificate algorithm wherever it appeared, so the list never holds it twice
        // after the optional insertion at the front.
        if(!CertificateEncoding.EqualsIgnoreCase(algorithm, "ssh-rsa-cert-v01@openssh.com")) reordered.Add(supportedAlgs[i]);
      }

      supportedAlgs = new string[reordered.Count];
      for(int i = 0; i < reordered.Count; ++i) supportedAlgs[i] = (string)reordered[i];

      SetHostKeyAlgorithms(supportedAlgs);
    }

    /// <summary>
    /// Each named option returns its current value as a string when queried and stores the new
    /// value otherwise. A store, and any matched name, ends with an empty string, and unknown names
    /// go to the base class.
    /// </summary>
    protected internal override string HandleOption(OptionReader option) {

      if (option.HasName("UseNone")) {
        if (option.IsQuery()) {
          return "" + useNone;
        } else {
          useNone = (option.GetBoolean());
        }
      }
      else if (option.HasName("AcceptAnyServerCert") || option.HasName("SSHAcceptAnyServerHostKey")) {
        if (option.IsQuery()) {
          return "" + acceptAnyHostKey;
        } else {
          SetAcceptAnyHostKey(option.GetBoolean());
        }
      }
      else if (option.HasName("SSHAcceptServerHostKeyFingerPrint")) {
        if (option.IsQuery()) {
          return acceptedFingerprints;
        } else {
          acceptedFingerprints = option.GetValue();
        }
      }
      else if (option.HasName("SSHAcceptServerCAKey")) {
        if (option.IsQuery()) {
          return GetServerCaKey();
        } else {
          // Goes through SetServerCaKey rather than the field so the host-key algorithm list is
          // reordered at the same time.
          SetServerCaKey(option.GetValue());
        }
      }
      else if (option.HasName("DoNotRepeatAuthMethods")) {
        if (option.IsQuery()) {
          return "" + doNotRepeatAuthMethods;
        } else {
          doNotRepeatAuthMethods = option.GetBoolean();
        }
      }


      else if (option.HasName("ClientSSHVersion") || option.HasName("ClientSSHVersionString")) {
        if (option.IsQuery()) {
          return base.GetOwnVersion();
        } else {
          SetOwnVersion(option.GetValue());
        }
      }
      else if (option.HasName("KerberosRealm")) {
        if (option.IsQuery()) {
          return kerberosRealm;
        } else {
          kerberosRealm = option.GetValueOrNull();
        }
      }
      else if (option.HasName("KerberosDelegation")) {
        if (option.IsQuery()) {
          return "" + kerberosDelegation;
        } else {
          kerberosDelegation = option.GetBoolean();
        }
      }
      else if (option.HasName("GSSAPIMechanisms")) {
        if (option.IsQuery()) {
          return "" + GetGssapiMechanisms();
        } else {
          SetGssapiMechanisms(option.GetInt32());
        }
      }
      else if (option.HasName("KerberosCacheCredentials")) {
        // The three Kerberos cache options are static calls on GssapiContext, so their settings
        // are shared by every client in the process rather than stored on this instance.
        if (option.IsQuery()) {
          return "" + GssapiContext.GetCacheCredentials();
        } else {
          GssapiContext.SetCacheCredentials(option.GetBoolean());
        }
      }
      else if (option.HasName("KerberosCacheExpiration")) {
        if (option.IsQuery()) {
          return "" + GssapiContext.GetCacheExpiration();
        } else {
          GssapiContext.SetCacheExpiration(option.GetInt32());
        }
      }
      else if (option.HasName("KerberosReleaseCachedCredentials")) {
        // Releases the cached credentials whether the option is queried or set, and then returns
        // an empty string.
        GssapiContext.ReleaseCachedCredentials();
      }
      else if (option.HasName("PreferredDHGroupBits")) {
        if (option.IsQuery()) {
          return "" + PreferredGroupBits;
        } else {
          // The stored value goes through KexUtil.ClampGroupBits, so a query can return a
          // different number than the one set.
          PreferredGroupBits = KexUtil.ClampGroupBits(option.GetInt32());
        }
      }
      else if (option.HasName("AllowRejectedSignature")) {
        if (option.IsQuery()) {
          return "" + allowRejectedSignature;
        } else {
          allowRejectedSignature = option.GetBoolean();
        }
      }
      else if (option.HasName("UpdateTerminalSize") && !option.IsQuery()) {
        string sizeValue = option.GetValue();
        string[] sizeFields = CertificateEncoding.Split(sizeValue, ",");
        // The value must have exactly four comma-separated fields, "channel,rows,cols,pixel", for
        // example "3,24,80,false". Any other field count is silently ignored.
        if(sizeFields.Length == 4)  {
          UpdateTerminalSize(GetChannel(sizeFields[0]), (int)CertificateEncoding.ParseLong(sizeFields[1]), (int)CertificateEncoding.ParseLong(sizeFields[2]), CompareIgnoreCase(sizeFields[3], "true") == 0);
        }
      }
      else if (option.HasName("SignedSSHCert")) {
        if (option.IsQuery()) {
          return "" + this.signedCert;
        } else {
          this.signedCert = option.GetValue();
        }
      }
      else {
        return base.HandleOption(option);
      }
  
      return "";
    }
  

    /// <summary>
    /// Holds StateLock across the host, port and connect steps. WakeWaiters runs in finally so
    /// threads blocked on the state are released even when connecting throws.
    /// </summary>
    public void Connect(string host, int port) {
      lock(StateLock) {
        try {
          this.SetHost(host);
          this.SetPort(port);
          this.ChangeConnection(true);
        }
        finally {
          WakeWaiters();
        }
      }
    }

    /// <summary>
    /// Connecting while already connected throws error 104. Disconnecting when not connected does
    /// nothing.
    /// </summary>
    public void ChangeConnection(bool connect) {
      lock(StateLock) {
        if (connect) {
          if (IsConnected()) {
            String exceptionMessage = "Already connected. If you want to reconnect, close the current connection first.";
            throw new ScpException(104, exceptionMessage);
          }

          try {
            this.PerformConnect();
          }
          catch (System.Exception _ex) {
            this.SetConnectionState(false);
            if (_ex is ScpException) {
              throw new ScpException(_ex);
            }
            String exceptionMessage = "SSH connection failed: " + ScpException.GetErrorText(_ex);
            throw new ScpException(_ex, 1036, exceptionMessage);
          }
        }
        else if (IsConnected()) {
          // Channels are cleared before the state changes, so no channel entry outlives the
          // connection.
          Channels.Clear();
          this.SetConnectionState(false);
        }
      }
    }

    /// <summary>
    /// Resetting serverHostKey makes the first key exchange of each new connection go through full
    /// host-key acceptance, not the renegotiation match check. Line mode is turned on before the
    /// base handshake, and authentication for "ssh-connection" runs only after the handshake
    /// returns.
    /// </summary>
    protected internal override void PerformConnect() {
      this.ClearPendingError();
      this.serverHostKey = null;
      this.SetLineTerminator(SessionState.RemoteLineEnd);
      base.SetLineMode(true);
      this.SetConnected(true, true);
      base.PerformConnect();
      this.AuthenticateUser("ssh-connection");
      WakeWaiters();
    }

    public void Disconnect() {
      this.ChangeConnection(false);
    }

    public void Reset() {
      this.CloseAndClearError();
    }


    /// <summary>
    /// Returns the local channel number as a decimal string. That is the form GetChannel takes in
    /// OpenTerminal, RequestService and the UpdateTerminalSize option.
    /// </summary>
    public string OpenChannelAndGetNumber(string channelType) {
      SshChannel channel = OpenChannel(channelType, null);
      return "" + channel.GetLocalNumber();
    }

    public string OpenExecChannelAndGetNumber(string command, int pty, string term, int dpyWindow) {
      SshChannel channel = OpenExecChannel(command, pty, term, dpyWindow);
      return "" + channel.GetLocalNumber();
    }

    public void OpenTerminal(string channelNumber, string term, int row, int col, bool pixel, string modes) {
      this.OpenPseudoTerminal(GetChannel(channelNumber), term, row, col, pixel, modes);
    }

    public void RequestService(string channelNumber, string service, string subSystemName) {
      this.StartChannelService(GetChannel(channelNumber), service, subSystemName);
    }

    protected internal override void UseDefaultPort() {
      this.SetDefaultPort(22);
    }

    /// <summary>
    /// Uses the shared PacketTypeHelper.FindCommonAlgorithm with the server list first and the
    /// client list second.
    /// </summary>
    protected internal override string ChooseAlgorithm(string[] serverAlgorithms, string[] clientAlgorithms) {
      return PacketTypeHelper.FindCommonAlgorithm(serverAlgorithms, clientAlgorithms);
    }

    public override void SetClientPublicValue(BigNumber value) {
      this.ClientPublicValue = value;
    }

    public override void SetServerPublicValue(BigNumber value) {
      this.ServerPublicValue = value;
    }

    /// <summary>
    /// Computes the shared secret as f^x mod p. For example, with p = 23, x = 6 and f = 8: 8^2 mod
    /// 23 = 18, 8^3 mod 23 = 6, and 8^6 mod 23 = 36 mod 23 = 13.
    /// </summary>
    public override void ComputeClientSharedSecret() {
      this.SharedSecret = this.ServerPublicValue.ModPow(this.SecretExponent, this.GroupPrime);
    }

    public override void SetPeerServerVersion(string version) {
      this.ServerVersionLine = version;
    }

    public override void SetOwnClientVersion(string version) {
      this.ClientVersionLine = version;
    }

    public override string GetOwnClientVersion() {
      return this.ClientVersionLine;
    }

    public override void SetOwnClientKexInit(byte[] kexInit) {
      this.ClientKexInit = kexInit;
    }

    public override void SetPeerServerKexInit(byte[] kexInit) {
      this.ServerKexInit = kexInit;
    }

    /// <summary>
    /// The same SSH message number means different things in the two methods, so the method is
    /// chosen here from KexAlgorithm and again in HandleKeyExchangeMessage. Group exchange only
    /// requests a group at this point, while the fixed path sends its public value at once.
    /// </summary>
    protected internal override void StartKeyExchange(DataArgs packet) {
      base.StartKeyExchange(packet);
      if (KexUtil.IsGroupExchange(KexAlgorithm)) { // group-exchange method.
        SendGroupKeyExchangeInit();
      }
      else { // normal method of exchange
        // Sets up the fixed group before GetClientPublicValue is read for the outgoing init
        // message.
        this.InitializeGroup14();
        this.OnStatus("Sending Diffie-Hellman key exchange initialization request.");
        DataArgs init = PacketTypeHelper.CreateMessage(30);
        init.WriteString(GetClientPublicValue().ToByteArray());
        this.WritePacket(init, true);
      }
    }

    /// <summary>
    /// Writes the three group-size bounds in the order minimum, preferred, maximum. Reordering
    /// these writes would change the range the server receives.
    /// </summary>
    protected internal void SendGroupKeyExchangeInit() {
      this.OnStatus("Sending Diffie-Hellman Group key exchange initialization request.");
      DataArgs request = PacketTypeHelper.CreateMessage(34);
      request.WriteUInt32(1024);
      request.WriteUInt32(this.PreferredGroupBits);
      request.WriteUInt32(8192);
      this.WritePacket(request, true);
    }

    /// <summary>
    /// Reads the prime and then the generator as unsigned values, since the sign argument is 1. The
    /// order of reads follows the server's message layout.
    /// </summary>
    protected internal void ProcessGroupParameters(DataArgs message) { // process second group exchange message
      this.GroupPrime = new BigNumber(1, message.ReadStringBytes());
      this.GroupGenerator = new BigNumber(1, message.ReadStringBytes());
      int bitSize = this.GroupPrime.GetBitLength();
      try {
        // Only KexUtil.GroupExchangeSha256 gets SHA-256. Every other group-exchange algorithm
        // falls back to SHA-1.
        if (KexAlgorithm.Equals(KexUtil.GroupExchangeSha256)) {
          this.ExchangeHashAlgorithm = CryptoHelper.CreateHash("SHA256");
        }
        else {
          this.ExchangeHashAlgorithm = CryptoHelper.CreateHash("SHA1");
        }
      }
      catch (System.Security.Cryptography.CryptographicException _ex) {
        String exceptionMessage="Cannot set diffie-hellman group: " + ScpException.GetErrorText(_ex);
        throw new ScpException(1034, exceptionMessage);
      }
      // The random secret is bitSize / 8 bytes long. A 2048-bit prime gives 256 random bytes, and
      // a prime whose bit length is not a multiple of 8 is rounded down.
      this.SetSecretExponent(new BigNumber(CryptoHelper.GetRandomBytes(bitSize / 8)));
      this.OnStatus("Sending Diffie-Hellman group exchange init message. " 
        + "Server selected safe prime with order of " + bitSize + " bits.");
    
      DataArgs init = PacketTypeHelper.CreateMessage(32);
      init.WriteString(this.ClientPublicValue.ToByteArray());
      this.WritePacket(init, true);
    }

    /// <summary>
    /// Reads the host-key blob, then the server public value, then the signature, which is the
    /// fixed order of the reply. The blob is stored with SetHostKeyBlob before any checks so the
    /// exchange hash can include it.
    /// </summary>
    protected internal void VerifyKeyExchangeReply(DataArgs message) {
      this.OnStatus("Verifying server's Diffie-Hellman key exchange response.");
      byte[] serverKeyBlob = message.ReadStringBytes();
      this.SetHostKeyBlob(serverKeyBlob);
      byte[] hostKey = serverKeyBlob;
      byte[] caKey = SessionState.EmptyBytes;
      bool certificateValid = false;
      // For a certificate host key, ParseSignedHostKey supplies a plain ssh-rsa blob for all later
      // key comparisons, the CA key blob and a validity flag. An invalid certificate still yields
      // a HostKey entry, so the flag must be checked.
      if(CertificateEncoding.EqualsIgnoreCase(HostKeyAlgorithm, "ssh-rsa-cert-v01@openssh.com")) {
        Hashtable certInfo = ParseSignedHostKey(serverKeyBlob);
        hostKey = (byte[])SessionLock.Get(certInfo, "HostKey");
        caKey = (byte[])SessionLock.Get(certInfo, "CAKey");
        certificateValid = CertificateEncoding.EqualsIgnoreCase("true", (string)SessionLock.Get(certInfo, "Result"));
      
      }

      if (this.serverHostKey == null) {
        this.serverHostKey = new CertificateEntry(10, hostKey, "", "");
        // Held in a one-element array so the event handler can change the decision in place.
        bool[] accept = new bool[]{this.acceptAnyHostKey};
        if (this.trustedHostKey != null) {
          PublicKey trustedKey = this.trustedHostKey.GetPublicKey();
          PublicKey serverKey = this.serverHostKey.GetPublicKey();
          if (trustedKey != null && serverKey != null) {
            // When both keys parse, a trusted key replaces the acceptAnyHostKey value, so a
            // mismatch rejects the server even with accept-any set.
            accept[0] = trustedKey.Equals(serverKey);
          }
        }
    
        byte[] fingerprintHex = CertificateEncoding.Encode(8, CertificateEncoding.Encode(6, hostKey));
        String fingerprint = "";
        int i = 0;
        // Groups the encoded fingerprint characters in pairs joined by colons. For example,
        // "a1b2c3" becomes "a1:b2:c3", with no colon after the last pair.
        while (i < fingerprintHex.Length) {
          fingerprint += (char)fingerprintHex[i++];
          fingerprint += (char)fingerprintHex[i++];
          if (i < fingerprintHex.Length) {
            fingerprint += ":";
          }
        }
        if (this.acceptedFingerprints != null && this.acceptedFingerprints.Length > 0) {
          String[] fingerprintList = CertificateEncoding.SplitNonEmpty(this.acceptedFingerprints, ",", true);
          for(i = 0; fingerprintList != null && i < fingerprintList.Length; ++i) {
            // Matches are OR-ed in, so one listed fingerprint is enough to accept. A trusted-key
            // rejection can still be reversed here.
            accept[0] |= CertificateEncoding.EqualsIgnoreCase(fingerprint, fingerprintList[i]);
          }
        }
    
        // check host CA key
        if (!accept[0] && certificateValid != false && caKey.Length > 0 && !CertificateEncoding.IsNullOrEmpty(this.serverCaKey)) {
          // Consulted only when nothing earlier accepted the key, the certificate passed its
          // checks, the certificate carried a CA key and a CA key is configured.
          if (CertificateEncoding.BytesEqual(caKey, ParseKeyLine(this.serverCaKey, null))) accept[0] = true;
        }
        // The handler sees the decision reached so far and may reverse it either way. Without an
        // auth handler, that decision stands.
        this.VerifyServerAuthentication(serverKeyBlob, fingerprint, HostKeyAlgorithm, accept);
        if (!accept[0]) {
          String exceptionMessage = "Server's host key has been rejected by user.";
          throw new ScpException(1030, exceptionMessage);
        }
      }
      else {
        this.OnStatus("Verifying that server's host key matches original.");
          
        // During renegotiation a key that fails to parse, on either side, counts as a mismatch and
        // fails with error 1030 just like a different key.
        CertificateEntry receivedHostKey = new CertificateEntry(10,hostKey, "", "");
        PublicKey receivedKey = receivedHostKey.GetPublicKey();
        PublicKey originalKey = this.serverHostKey.GetPublicKey();
        bool sameKey = false;
    
        if (receivedKey != null && originalKey != null) {
          sameKey = receivedKey.Equals(originalKey);
        }
       
        if (!sameKey) {
          String exceptionMessage = "Server's host key was different during key renegotiation.";
          throw new ScpException(1030, exceptionMessage);
        }
        else {
          this.OnStatus("Verified server's host key matched original.");
        }
      }
    
      // The exchange hash is computed only after the server public value is stored, and it is
      // needed before the signature can be checked.
      this.SetServerPublicValue(new BigNumber(1, message.ReadStringBytes()));
      byte[] rawSig = message.ReadStringBytes();
      this.ComputeExchangeHash();
      // A certificate host key is verified as plain ssh-rsa, using serverHostKey, which holds the
      // RSA key taken out of the certificate.
      String serverSigAlgName = HostKeyAlgorithm.Equals("ssh-rsa-cert-v01@openssh.com") ? "ssh-rsa" : HostKeyAlgorithm;
      if (!this.VerifyRsaSignature(this.serverHostKey, serverSigAlgName, rawSig, this.GetExchangeHash())) {
        String exceptionMessage = "Cannot verify server host key.";
        throw new ScpException(1031, exceptionMessage);
      }
    
      this.OnStatus("Diffie-Hellman key exchange complete. Calculating key sets.");
    
      this.DeriveKeys();
    
      // With DeferNewKeys set, the new-keys message is not sent here and must be sent later by
      // whatever set that flag.
      if (!this.DeferNewKeys) {
        this.SendNewKeys(); // send new key to SSH host
      }
    }

    /// <summary>
    /// Writes the message first and switches the outgoing cipher only after the write, so the
    /// packet itself goes out under the previous settings.
    /// </summary>
    protected internal override void SendNewKeys() {
      this.OnStatus("Sending new key packet to server. Setting client keys.");
      this.WritePacket(PacketTypeHelper.CreateMessage(21), true);
      this.SetOutgoingCipher(this.ClientToServerCipher, this.ClientToServerKey, this.ClientToServerIv, this.ClientToServerMac, this.ClientToServerMacKey, this.ClientToServerCompression);
    }

    protected internal override void ReceiveNewKeys() {
      this.OnStatus("Received new key packet from server. Setting server keys.");
      this.SetIncomingCipher(this.ServerToClientCipher, this.ServerToClientKey, this.ServerToClientIv, this.ServerToClientMac, this.ServerToClientMacKey, this.ServerToClientCompression);
    }

    /// <summary>
    /// Requests the user-auth service, then sends an initial request whose reply is either
    /// immediate success, which skips the loop, or a failure carrying the list of allowed methods.
    /// Each pass of the loop tries the first eligible method in the order custom, public key,
    /// GSS-API, password, keyboard-interactive. A failure without partial success throws error
    /// 1032.
    /// </summary>
    protected internal void AuthenticateUser(string serviceName) {
      this.RequestServiceAndWait("ssh-userauth");
      this.OnStatus("Authenticating user for service \"" + serviceName + "\".");
      DataArgs request = PacketTypeHelper.CreateMessage(50);
      request.WriteString(this.userName, "UTF-8");
      request.WriteString(serviceName, "US-ASCII");
      if (useNone) {
        request.WriteString("none", "US-ASCII"); 
      }
      else {
        request.WriteString("");
        request.WriteBoolean(false);
      }
    
      this.OnStatus("Requesting user's authentication mechanism list from SSH host.");
      DataArgs response = this.SendAndWait(request, new byte[]{52, 51});
      String authMechs = "";
      if (PacketTypeHelper.GetMessageType(response) != 52) {
        authMechs = response.ReadString();
      }
      // Indexed by method: 2 password, 3 public key, 4 keyboard-interactive, 5 GSS-API. Entry 0
      // starts true, and entries 1 and 6 are never read or written below.
      bool[] alreadyTried = {true, false, false, false, false, false, false};
      while (PacketTypeHelper.GetMessageType(response) != 52) {
        string[] authList = CertificateEncoding.Split(authMechs, ",");
        // Stays "Anonymous" for the custom-auth path, and that word then appears in the success
        // status or the failure message.
        string activeMechanism = "Anonymous";
    
        request = PacketTypeHelper.CreateMessage(50);
        request.WriteString(this.userName, "UTF-8");
        request.WriteString(serviceName, "US-ASCII");
        if (this.GetAuthenticationType() == 6) {
          this.OnStatus("Attempting custom authentication.");
          // Hands the whole reply to the handler as hex in packet[0] and sends back the hex it
          // leaves there. This repeats until a success or failure reply arrives, so a handler that
          // never produces a finishing exchange keeps the loop going.
          while (true) {
            string[] packet = {this.ToHex(response.ToArray())};
            this.RequestCustomAuth(packet);
            request = new DataArgs();
            // This payload is built by hand rather than with CreateMessage: four zero bytes and a
            // zero byte go in front of the handler's bytes.
            request.WriteUInt32(0);     
            request.WriteLowByte(0);
            request.WriteBytes(this.ParseHex(packet[0]));
            response = this.SendAndWait(request, SessionState.EmptyBytes);
            if (PacketTypeHelper.GetMessageType(response) == 52 || PacketTypeHelper.GetMessageType(response) == 51) break;
          }
        }
       
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "publickey") && GetPrivateKeyState() != 0 && !alreadyTried[3]) {
          activeMechanism = "Public key";
          this.OnStatus("Attempting public key authentication.");
          byte[] publicKeyBlob = SessionState.EmptyBytes;
          string signAlgName = "";
          if (!CertificateEncoding.IsNullOrEmpty(this.signedCert)) {
            string[] certAlgorithm = new String[1];
            publicKeyBlob = ParseKeyLine(this.signedCert, certAlgorithm);
            signAlgName = certAlgorithm[0];
            // A key line that fails to parse leaves an empty blob. The status reports it, but the
            // request is still sent.
            if(publicKeyBlob.Length == 0) this.OnStatus("Failed to parse 'SignedSSHCert': \"" + signedCert + "\".");
          } else {
            publicKeyBlob = this.GetPublicKeyBlob();
            if (GetPrivateKeyState() == 1) {
              signAlgName = "ssh-rsa";
            }
            else {
              signAlgName = "ssh-dss";
            }
          }
          request.WriteString("publickey", "US-ASCII");
          // The first request carries no signature (flag false) and only asks whether the server
          // would accept this key. Reply type 60 means it would.
          request.WriteBoolean(false);
          request.WriteString(signAlgName);
          request.WriteString(publicKeyBlob);
          response = this.SendAndWait(request, new byte[]{60, 51 , 52});
          if (PacketTypeHelper.GetMessageType(response) == 60) {
            // Create the payload which will be sent along with 
            // SSH_MSG_USERAUTH_REQUEST in order to get a signature.
            request = PacketTypeHelper.CreateMessage(50);
            // The signed request has the same fields as the query with the flag set to true. The
            // signature covers the session ID followed by this request's bytes from offset 5
            // onward.
            request.WriteString(this.userName, "UTF-8");
            request.WriteString(serviceName, "US-ASCII");
            request.WriteString("publickey", "US-ASCII");
            request.WriteBoolean(true);
            request.WriteString(signAlgName);
            request.WriteString(publicKeyBlob);
    
            DataArgs signedData = new DataArgs();
            signedData.WriteString(this.GetSessionId());
            signedData.WriteBytes(request.GetBytes(5));
            this.AppendSignature(request, signedData.ToArray());
            response = this.SendAndWait(request, new byte[]{52, 51});
            if (PacketTypeHelper.GetMessageType(response) == 51 && this.allowRejectedSignature) {
              response = PacketTypeHelper.CreateMessage(52);
            }  
          }
          // Marked only after the whole attempt, so a server that answered the unsigned query with
          // failure still counts this method as used.
          if (doNotRepeatAuthMethods) {
            alreadyTried[3] = true;
          }
        }
        // gssapi-with-mic auth
        else if (SessionState.GssapiAvailable && CertificateEncoding.ContainsIgnoreCase(authList, "gssapi-with-mic") && this.GetAuthenticationType() == 5 && !alreadyTried[5]) {
          activeMechanism = "GSS-API with MIC";
          this.OnStatus("Attempting GSS-API with MIC authentication.");
          request.WriteString("gssapi-with-mic", "US-ASCII");
          GssapiContext gssContext = new GssapiContext();
          try {
            String[] mechs = KexUtil.GetMechanismOids(this.GetGssapiMechanisms());
            request.WriteUInt32(mechs.Length);
            for (int i = 0; i < mechs.Length; i++) {
              GssBuffer mech = new GssBuffer();
              mech.SetOid(mechs[i]);
              request.WriteString(mech.GetEncoded());
            }
            response = this.SendAndWait(request, new byte[]{60, 51});
            // Reply type 60 carries the mechanism the server chose. For any other reply the whole
            // token exchange is skipped and that reply goes to the success/failure check.
            if (PacketTypeHelper.GetMessageType(response) == 60) {
              bool validated = true;
              String realm = this.kerberosRealm;
              gssContext.SetMechanism(KexUtil.DecodeOid(response.ReadStringBytes()));
              validated = gssContext.IsKerberos();
              bool useCustomTickets = (this.GetPassword() != null && this.GetPassword().Length > 0);
              // The default realm is looked up only for Kerberos, with no configured realm, and
              // when there is either no service principal or a password. A password means explicit
              // credentials as username@realm.
              if (validated && (realm == null || realm.Length == 0) && (base.GetServicePrincipalName() == null || base.GetServicePrincipalName().Length == 0 || useCustomTickets)) {
                this.OnStatus("Looking up default Kerberos Realm.");
                realm = gssContext.GetDefaultRealm(null);
              }
              if (realm != null && realm.Length > 0) { 
                this.OnStatus("Using Kerberos Realm '" + realm + "'.");
              }
              if (useCustomTickets) { 
                gssContext.SetCredentials(this.GetUsername() + (validated ? "@" + realm : ""), null, this.GetPassword());
              }
              String host = base.GetServicePrincipalName();
              if (validated && (host == null || host.Length == 0)) {
                host = "host/" + base.GetHost() + "@" + realm;
              }
              if (validated) {
                this.OnStatus("Acquiring client Kerberos credentials with service principal '" + host + "'.");
              }
              // The MIC covers the session ID, the byte 50, the user name, the service and the
              // method name, in that order.
              DataArgs micData = new DataArgs();
              micData.WriteString(this.GetSessionId());
              micData.WriteByte(50);
              micData.WriteString(this.userName, "UTF-8");
              micData.WriteString(serviceName, "US-ASCII");
              micData.WriteString("gssapi-with-mic");
              gssContext.AcquireCredentials(host, false);
              byte[] serverToken = null, outputToken = null;
              bool continueNeeded = true;
              // Each output token is sent as message 61, and the server's 61 reply supplies the
              // next input token. The loop stops once ProcessToken reports no further round is
              // needed, or on a non-61 reply.
              while (continueNeeded) { 
                this.OnStatus("Calling InitializeSecurityContext." + ((serverToken != null) ? " Server Token has " + serverToken.Length + " bytes." : ""));
                continueNeeded = gssContext.ProcessToken(host, kerberosDelegation, false, serverToken, out outputToken);
                if (continueNeeded) {
                  request = PacketTypeHelper.CreateMessage(61);
                  request.WriteString(outputToken);
                  response = this.SendAndWait(request, new byte[]{61, 51});
                  if (PacketTypeHelper.GetMessageType(response) != 61) {
                    this.OnStatus("GSSAPI-WITH-MIC authentication failed - invalid server response");
                    break;
                  }
                  serverToken = response.ReadStringBytes();
                }
              }
              // A token produced by the last ProcessToken round is sent without waiting for a
              // reply, since no further server token is expected.
              if (outputToken != null && outputToken.Length > 0) {
                request = PacketTypeHelper.CreateMessage(61);
                request.WriteString(outputToken);
                this.WritePacket(request);
              }
              this.OnStatus("Authenticating with username '" + gssContext.GetUserName() + "'.");
              this.OnStatus("Signing GSSAPI MIC packet.");
              byte[] signedMic = gssContext.GetMic(micData.ToArray());
              request = PacketTypeHelper.CreateMessage(66);
              request.WriteString(signedMic);
              // Besides success and failure, this wait also accepts message 64, the GSS-API error
              // message that HandleMessage reports through OnError.
              response = this.SendAndWait(request, new byte[]{52, 51, 64});
            }
          }
          finally {
            // The context is closed whether the exchange succeeds or throws.
            gssContext.Close();
          }
          if (doNotRepeatAuthMethods) {
            alreadyTried[5] = true;
          }
        }
        // Password authentication
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "password") &&
            this.userPassword != null &&
            this.userPassword.Length > 0 && 
            !alreadyTried[2]) {
          activeMechanism = "Password";
          this.OnStatus("Attempting password authentication.");
          request.WriteString("password", "US-ASCII");
          request.WriteBoolean(false);
          request.WriteString(this.userPassword, "UTF-8");
          response = this.SendAndWait(request, new byte[]{52, 51, 60});
          // Reply type 60 here means a password-change request. The new password is collected
          // through the keyboard-interactive callback, and a null answer becomes an empty string.
          if (PacketTypeHelper.GetMessageType(response) == 60) {
            this.OnStatus("SSHHost has requested that the user change their password.");
    
            // The SSH Host has requested the user change their password.
            String[] newPassword = {""}; 
            RequestKeyboardInteractive("", "Please enter a new password.", "New password: ", newPassword, true);
            if (newPassword[0] == null) {
              // No event handler indicated, attempt empty string
              newPassword[0] = "";
            }
            this.OnStatus("Requesting new user password.");
            request = PacketTypeHelper.CreateMessage(50);
            request.WriteString(this.userName, "UTF-8");
            request.WriteString(serviceName, "US-ASCII");
            request.WriteString("password", "US-ASCII");
            // The flag true marks this as a change request, which carries the old password and
            // then the new one.
            request.WriteBoolean(true);
            request.WriteString(this.userPassword, "UTF-8");
            request.WriteString(newPassword[0], "UTF-8");
            
            response = this.SendAndWait(request, new byte[]{52, 51});
            // Any reply other than failure makes the new password the stored one, so later
            // GetPassword calls return it.
            if (PacketTypeHelper.GetMessageType(response) != 51) {
              this.userPassword = newPassword[0];
            }
          }
          if (doNotRepeatAuthMethods) {
            alreadyTried[2] = true;
          }
        }
        // Keyboard-interactive auth.
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "keyboard-interactive") &&
            !alreadyTried[4]) {
          activeMechanism = "Keyboard-Interactive";
          this.OnStatus("Attempting keyboard-interactive authentication.");
          request.WriteString("keyboard-interactive", "US-ASCII");
          // Sends empty language and submethod fields, leaving the server to choose its prompts.
          request.WriteString("");
          request.WriteString("");
          response = this.SendAndWait(request, new byte[]{52, 60, 51});
          // Each type-60 reply is read as a prompt set: name, instructions, a language string that
          // is read and discarded, and a prompt count. The reply sends the count followed by one
          // answer per prompt.
          while (PacketTypeHelper.GetMessageType(response) == 60) {
            String name = response.ReadString();
            String instructions = response.ReadString();
            response.ReadString();
            int numPrompts = response.ReadUInt32();
            String[] answer = {""}; 
            request = PacketTypeHelper.CreateMessage(61);
            request.WriteUInt32(numPrompts);
            // With zero prompts the handler is still shown the name and instructions with an empty
            // prompt, and the reply carries only the count 0.
            if (numPrompts == 0) {
              RequestKeyboardInteractive(name, instructions, "", answer, false);
            } else {
              for (int i = 0; i < numPrompts; i++) {
                String prompt = response.ReadString();
                bool echo = response.ReadBoolean();
                RequestKeyboardInteractive(name, instructions, prompt, answer, echo);
                if (answer[0] == null) {
                  // No event handler indicated, attempt empty string
                  answer[0] = "";
                }
                request.WriteString(answer[0]);
              }
            }      
              
            response = this.SendAndWait(request, new byte[]{52, 60, 51});
          }
          if (doNotRepeatAuthMethods) {
            alreadyTried[4] = true;
          }
        }
        else {
          string exceptionMessage = "Cannot authenticate with provided credentials. " 
              + "The following authentication methods are available for this user: " 
              + authMechs + ".";
          throw new ScpException(1032, exceptionMessage);
        }

        // Check to see if the authentication succeeded.
        if (PacketTypeHelper.GetMessageType(response) == 51) {
          authMechs = response.ReadString();
          bool partialSuccess = response.ReadBoolean();
          if (!partialSuccess) {
            String exceptionMessage = activeMechanism + " authentication failed. "
                + "The following authentication methods are available for this user: "
                + authMechs + ".";
            throw new ScpException(1032, exceptionMessage);
          }
        }
    
        this.OnStatus(activeMechanism + " authentication succeeded.");
      }
    
      if (this.ServerToClientCompression.Equals("zlib@openssh.com")) this.ThrowCompressionNotSupported();
      this.OnStatus("Successfully authenticated user for service \"" + serviceName + "\".");
    }

    /// <summary>
    /// The pixel flag decides which field pair gets the size. For example, row 24, col 80 with
    /// pixel false writes 80, 24, 0, 0, and with pixel true writes 0, 0, 80, 24.
    /// </summary>
    protected internal void OpenPseudoTerminal(SshChannel channel, string terminalType, int row, int col, bool pixel, string terminalModes) {
      int channelNumber = channel.GetLocalNumber();
      this.OnStatus("Attempting to open " + terminalType + " terminal for channel [" + channelNumber + "].");
      DataArgs request = PacketTypeHelper.CreateMessage(98);
      request.WriteUInt32(channel.GetRemoteNumber());
      request.WriteString("pty-req");
      request.WriteBoolean(true);
      request.WriteString(terminalType);
      request.WriteUInt32(pixel ? 0 : col);
      request.WriteUInt32(pixel ? 0 : row);
      request.WriteUInt32(pixel ? col : 0);
      request.WriteUInt32(pixel ? row : 0);
      request.WriteString(terminalModes);
      // Waits for a success or failure reply. Failure (100) throws error 1033, and the channel
      // remains open.
      DataArgs reply = this.SendAndWait(request, new byte[]{99, 100});
      if (PacketTypeHelper.GetMessageType(reply) == 100) {
        String exceptionMessage = "Could not open " + terminalType + " terminal for channel [" + channelNumber + "].";
        throw new ScpException(1033, exceptionMessage);
      }
      this.OnStatus("Successfully opened " + terminalType + " terminal for channel [" + channelNumber + "].");
    }

    /// <summary>
    /// Uses the same size layout as OpenPseudoTerminal but with want-reply false. It writes the
    /// packet and returns without waiting, so the success status does not mean the server applied
    /// the change.
    /// </summary>
    protected internal void UpdateTerminalSize(SshChannel channel, int row, int col, bool pixel) {
      int channelNumber = channel.GetLocalNumber();
      this.OnStatus("Attempting to update terminal size for channel [" + channelNumber + "].");
      DataArgs request = PacketTypeHelper.CreateMessage(98);
      request.WriteUInt32(channel.GetRemoteNumber());
      request.WriteString("window-change");
      request.WriteBoolean(false);
      request.WriteUInt32(pixel ? 0 : col);
      request.WriteUInt32(pixel ? 0 : row);
      request.WriteUInt32(pixel ? col : 0);
      request.WriteUInt32(pixel ? row : 0);
        
      this.WritePacket(request);
      this.OnStatus("Successfully update terminal size for channel [" + channelNumber + "].");
    }

    /// <summary>
    /// The status label puts the subsystem name before the service. For example, service
    /// "subsystem" with name "sftp" gives "sftp subsystem".
    /// </summary>
    protected internal void StartChannelService(SshChannel channel, string service, string subSysName) {
      string subService = "";
      if (CertificateEncoding.EqualsIgnoreCase(service, "subsystem") && subSysName != null && subSysName.Length > 0) {
        subService = subService + subSysName + " ";
      }
      subService += service;
      
      int channelNumber = channel.GetLocalNumber();
      this.OnStatus("Attempting to start service \"" + subService + "\" on channel [" + channelNumber + "].");
      DataArgs request = PacketTypeHelper.CreateMessage(98);
      request.WriteUInt32(channel.GetRemoteNumber());
      request.WriteString(service);
      request.WriteBoolean(true);
      // The name is appended whenever it is non-empty, even when the service is not "subsystem",
      // and it uses the connection's encoding rather than a fixed charset.
      if (subSysName != null && subSysName.Length > 0) {
        request.WriteString(subSysName, this.GetEncodingName());
      }

      DataArgs reply = this.SendAndWait(request, new byte[]{99, 100});
      if (PacketTypeHelper.GetMessageType(reply) == 100) {
        String exceptionMessage = "Channel request failed: could not start \"" + subService + "\".";
        throw new ScpException(1033, exceptionMessage);
      }
      this.OnStatus("Successfully started service \"" + subService + "\" on channel [" + channelNumber + "].");
    }

    /// <summary>
    /// Any KexState other than 4 sends the message to the key-exchange handler first. Once KexState
    /// is 4, only the banner and the GSS-API error are handled here.
    /// </summary>
    protected internal override bool HandleMessage(DataArgs message) {
      if (this.KexState != 4) {
        return this.HandleKeyExchangeMessage(message);
      }
      else {
        switch (PacketTypeHelper.GetMessageType(message)) {
    
        case 53 : { // SSH_MSG_USERAUTH_BANNER
            this.OnStatus("Userauth banner: " + message.ReadString("UTF-8"));
          }
          break;
        case 64 : { // SSH_MSG_USERAUTH_GSSAPI_ERROR
            //process and throw an exception with the error
            string exceptionMessage = "(" + message.ReadUInt32() + "." + message.ReadUInt32() + ") " + message.ReadString("UTF-8");
            this.OnError(1032, exceptionMessage);
          }
          break;
        default : 
          {
            return base.HandleMessage(message);
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Splits a key line on spaces and requires exactly three fields: type, base64 data and
    /// comment. A line without a comment, or one that fails to decode, returns an empty array, and
    /// algorithmOut receives only the first field.
    /// </summary>
    protected internal byte[] ParseKeyLine(string keyLine, string[] algorithmOut) {
      try {
        if(CertificateEncoding.IsNullOrEmpty(keyLine)) return SessionState.EmptyBytes;
        String[] fields = CertificateEncoding.SplitNonEmpty(keyLine, " ", true);
        if(fields.Length != 3) return SessionState.EmptyBytes;
        if(algorithmOut != null && algorithmOut.Length > 0) algorithmOut[0] = fields[0]; //send back the key type (first field)
        return CertificateEncoding.FromBase64(fields[1]);
      }
      catch (System.Exception) {
          return SessionState.EmptyBytes;
      }
    }

    /// <summary>
    /// Adds the seconds to the Unix epoch and formats the result. It is used only for the expiry
    /// status message.
    /// </summary>
    private string FormatTimestamp(long seconds) {
      UnixTime time = (new UnixTime("19700101000000+00:00")).AddSeconds((int)seconds);
      return time.Format("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Fills the result with defaults first: HostKey is the whole certificate blob, CAKey is empty
    /// and Result is "True". Any parse exception sets Result to "False" and leaves those defaults
    /// in place.
    /// </summary>
    protected internal Hashtable ParseSignedHostKey(byte[] certBlob) {
      Hashtable result = new Hashtable();
      SessionLock.Set(result, "HostKey", certBlob);
      SessionLock.Set(result, "CAKey", SessionState.EmptyBytes);
      SessionLock.Set(result, "Result", "True"); 
      try {
        DataArgs reader;
        string certType;
        byte[] nonce;
        byte[] exponent;
        byte[] modulus;
        byte[] serial;
        long certKind;
        string keyId;
        byte[] principals;
        
        long validAfter;
        long validBefore;
        byte[] criticalOptions;
        byte[] extensions;
        byte[] reserved;
        byte[] caKeyBlob;
        DataArgs caKeyReader;
        string caKeyType;
        byte[] caExponent;
        byte[] caModulus;
        byte[] signatureBlob;
        // Fields are read strictly in the certificate's layout order. Only an RSA public key and
        // an RSA CA key fit this sequence, since both are read as exponent and modulus.
        reader = new DataArgs(certBlob);
        certType = reader.ReadString();
        nonce = reader.ReadStringBytes();
        exponent = reader.ReadStringBytes();
        modulus = reader.ReadStringBytes();
        serial = reader.ReadBytes(8);
        certKind = reader.ReadUInt32();
        keyId = reader.ReadString();
        principals = reader.ReadStringBytes();
        validAfter = reader.ReadUInt64();
        validBefore = reader.ReadUInt64();
        criticalOptions = reader.ReadStringBytes();
        extensions = reader.ReadStringBytes();
        reserved = reader.ReadStringBytes();
        caKeyBlob = reader.ReadStringBytes();
        caKeyReader = new DataArgs(caKeyBlob);
        caKeyType = caKeyReader.ReadString();
        caExponent = caKeyReader.ReadStringBytes();
        caModulus = caKeyReader.ReadStringBytes();
        
        long now = CertificateEncoding.GetUnixTimeSeconds();
        // validBefore is unsigned: a certificate valid forever carries 2^64-1.
        if(now < validAfter || (ulong)now > (ulong)validBefore) {
          this.OnStatus("The server host key is expired." + "(valid after: " + FormatTimestamp(validAfter)
                  + "  valid before: " + FormatTimestamp(validBefore) + ").");
          SessionLock.Set(result, "Result", "False"); 
        }
        else {
          
          int signedLength;
          byte[] signedData;
          // The reader's position after the CA key equals the length of the signed part. Rewinding
          // and reading that many bytes recovers exactly the bytes that precede the signature
          // field.
          signedLength = reader.GetPosition();
          reader.Rewind();
          signedData = reader.ReadBytes(signedLength);
          signatureBlob = reader.ReadStringBytes();
          caKeyReader = new DataArgs(signatureBlob);
          string signatureType;
          byte[] signature;
          signatureType = caKeyReader.ReadString();
          signature = caKeyReader.ReadStringBytes();
          // The CA's exponent and modulus verify the signature, and the hash is chosen from the
          // signature type name.
          if (!CryptoHelper.VerifyRsaSignature(new System.Security.Cryptography.RSAParameters {Exponent = caExponent, Modulus = caModulus}, signature, signedData, CryptoHelper.GetSignatureHashName(signatureType))) {
            this.OnStatus("Failed to verify signed host key.");
            SessionLock.Set(result, "Result", "False"); 
          }
        }
        
        // create host key in ssh-rsa format
      
        caKeyReader = new DataArgs();
        // Builds an ssh-rsa blob from the certificate's own exponent and modulus.
        // VerifyKeyExchangeReply uses it for host-key comparison, fingerprinting and signature
        // checks.
        caKeyReader.WriteString("ssh-rsa");
        caKeyReader.WriteString(exponent);
        caKeyReader.WriteString(modulus);
      
        SessionLock.Set(result, "HostKey", caKeyReader.ToArray());
        SessionLock.Set(result, "CAKey", caKeyBlob);

      }
      catch (System.Exception e) {
        this.OnStatus("Failed to parse signed host key: " + ScpException.GetErrorText(e));
        SessionLock.Set(result, "Result", "False"); 
      }
    
      return result;
    }

    /// <summary>
    /// Enforces message order with KexState. In group exchange, 1 needs the group (31) and moves to
    /// 2, and 2 needs the reply (33) and moves to 3. In the fixed method, 1 needs the reply (31)
    /// and moves to 3, and any out-of-order message throws error 13003.
    /// </summary>
    private bool HandleKeyExchangeMessage(DataArgs message) {
      if (KexUtil.IsGroupExchange(KexAlgorithm)) {
        switch (PacketTypeHelper.GetMessageType(message)) {
        case 31 : {
            if (this.KexState != 1) {
              String exceptionMessage = "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.ProcessGroupParameters(message);
            this.KexState = 2;
          }
          break;
        case 33 : {
            if (this.KexState != 2) {
              String exceptionMessage = 
                "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.VerifyKeyExchangeReply(message);
            this.KexState = 3;
          }
          break;
        // Message 32 goes to the base handler in the same way as unrecognised types.
        case 32 :
        default : 
          {
            return base.HandleMessage(message);
          }
        }
      }
      else {
        switch (PacketTypeHelper.GetMessageType(message)) {
        case 31 : {
            if (this.KexState != 1) {
              String exceptionMessage = 
                "Received unexpected message SSH_MSG_KEXDH_REPLY from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.VerifyKeyExchangeReply(message);
            this.KexState = 3;
            break;
          }
        default : {
            return base.HandleMessage(message);
          }
        }
      }
      return true;
    }

    public override void OnConnected(int statusCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireConnected(statusCode, description);
      }
    }
  
    /// <summary>
    /// Passes on the event name, code and description. The detail argument is not forwarded.
    /// </summary>
    public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireConnectionStatus(connectionEvent, statusCode, description);
      }
    }

    /// <summary>
    /// Removes every channel after notifying the handler. Iterating a key snapshot lets entries be
    /// removed from the table during the loop.
    /// </summary>
    public override void OnDisconnected(int statusCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireDisconnected(statusCode, description);
      }
    
      // clean up any active channels
      Hashtable channels = this.GetChannels();
      IEnumerator channelKeys = SessionLock.GetKeySnapshot(channels);
      while (channelKeys.MoveNext()) {
        String channelKey = (String)channelKeys.Current;
        channels.Remove(channelKey);
      }
    
    }
  
    public override void OnError(int errorCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireError(errorCode, description);
      }
    }
  
    protected internal override void OnChannelOpened(SshChannel channel) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelOpened("" + channel.GetLocalNumber());
      }
    }
      
    protected internal override void OnChannelClosed(SshChannel channel) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelClosed("" + channel.GetLocalNumber());
      }
    }
      
    protected internal override void OnChannelEof(SshChannel channel) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelEOF("" + channel.GetLocalNumber());
      }
    }
  
    protected internal override void OnChannelData(SshChannel channel, DataArgs packet) {
      if (this.connectionEvents != null) {
        // Reads one string field from the packet as the data payload and reports it under the
        // channel's ID rather than its local number.
        this.connectionEvents.FireSSHChannelData(channel.GetId(), packet.ReadStringBytes());
      }
    }
  
    /// <summary>
    /// The processed array is passed through, so the handler can mark the request as handled in
    /// place.
    /// </summary>
    protected internal override void OnChannelRequest(SshChannel channel, string requestType, DataArgs packet, bool[] processed) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelRequest(channel.GetId(), requestType, packet.ToArray(), processed);
      }
    }
  
    protected internal override void OnChannelRequested(SshChannel channel, string requestType, DataArgs packet) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelRequested(channel.GetId(), requestType, packet.ToArray());
      }
    }
      
    protected internal virtual void RequestCustomAuth(string[] packet) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHCustomAuth(packet);
      }
    }
  
    /// <summary>
    /// With no auth handler, accept[0] keeps the value VerifyKeyExchangeReply computed.
    /// </summary>
    protected internal virtual void VerifyServerAuthentication(byte[] hostKey, string hostKeyFingerprint, string serverPublicKeyAlgorithm, bool[] accept) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHServerAuthentication(hostKey, hostKeyFingerprint, serverPublicKeyAlgorithm, accept);
      }
    }
    /// <summary>
    /// Status messages go only to the auth event target. Without one they are dropped, even when a
    /// connection event target is set.
    /// </summary>
    protected internal override void OnStatus(string message) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHStatus(message);
      }
    }
  
    /// <summary>
    /// With no handler, response[0] is left as the caller set it. Callers then treat a null answer
    /// as an empty string.
    /// </summary>
    protected internal virtual void RequestKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echo) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHKeyboardInteractive(name, instructions, prompt, response, echo);
      }
    }
  
    /// <summary>
    /// The accept array is handed on unchanged. Without a connection handler, its value is whatever
    /// the caller set.
    /// </summary>
    protected internal override void OnChannelOpenRequest(string channelType, string remoteChannel, byte[] info, bool[] accept) {
      if(this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelOpenRequest(channelType, remoteChannel, info, accept);
      }
    }
  }
} // App.Connections

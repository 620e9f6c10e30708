using System;
using System.Collections;

//<CODE_CLASS_SSH_CLIENT>
namespace App.Connections
{
  internal class SshClient : PacketTypeHelper {
    //<CODE_MEMBERS>

    private bool kerberosDelegation = true;
  
    private bool allowRejectedSignature = false;
  
    private int gssapiMechanisms = 0;

    private bool useNone = true;

    private bool doNotRepeatAuthMethods = true;

    private string kerberosRealm = null;

    private int authenticationType = 2;

    private string acceptedFingerprints = "";

    private string serverCaKey = "";

    private string signedCert = "";

    private string userName = "";

    private string userPassword = "";

    private bool acceptAnyHostKey = false;

    private CertificateEntry trustedHostKey = null;

    private CertificateEntry serverHostKey = null;

    private IAuthEvents authEvents = null;

    private IConnectionEvents connectionEvents = null;

    //</CODE_MEMBERS>

    public SshClient(Object eventarg1, Object eventarg) : 
        base(eventarg1, null, eventarg) {
      //<CODE_SETUP_SharedComponent>
      if (eventarg1 is IConnectionEvents) {
        this.connectionEvents = (IConnectionEvents)eventarg1;
      }
      if (eventarg1 is IAuthEvents) {
        this.authEvents = (IAuthEvents)eventarg1;
      }
      //</CODE_SETUP_SharedComponent>

      //<CODE_SETUP_SSHClient>
      this.SetOwnVersion("SSH-2.0-IP*Works! SSH Client v9.0");
      this.PreferredGroupBits = 1024;
      //</CODE_SETUP_SSHClient>

    }

    public override void SetEventTarget(Object eventargs) {
      //<CODE_GETTHISREFERENCE_SHARED_VIRTUAL>
      if (eventargs is IConnectionEvents) {
        this.connectionEvents = (IConnectionEvents)eventargs;
      }

      if (eventargs is IAuthEvents) {
        this.authEvents = (IAuthEvents)eventargs;
      }
      //</CODE_GETTHISREFERENCE_SHARED_VIRTUAL>
      base.SetEventTarget(eventargs);
    }

    public override void ClearEventTargets() { 
      //<CODE_SHARED_DISPOSE_VIRTUAL>
      this.connectionEvents = null;
      this.authEvents = null;
      //</CODE_SHARED_DISPOSE_VIRTUAL>
      base.ClearEventTargets();
    }

    public CertificateEntry GetHostKey() {
      return trustedHostKey;
    }

    public bool IsHostKeyTrusted() {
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

    public void SetHostKey(CertificateEntry newValue) {
      trustedHostKey = newValue;
    }

    public void SetHostKeyTrusted(bool newValue) {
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
      StringList al = new StringList();
      if (!CertificateEncoding.IsNullOrEmpty(newValue)) al.Add("ssh-rsa-cert-v01@openssh.com");
      for(int i = 0; i < supportedAlgs.Length; i ++) {
        string sa = supportedAlgs[i];
        if(!CertificateEncoding.EqualsIgnoreCase(sa, "ssh-rsa-cert-v01@openssh.com")) al.Add(supportedAlgs[i]);
      }

      supportedAlgs = new string[al.GetCount()];
      for(int i = 0; i < al.GetCount(); ++i) supportedAlgs[i] = (string)al.GetItem(i);

      SetHostKeyAlgorithms(supportedAlgs);
    }

    protected internal override string HandleOption(OptionReader prop) {
      //<CODE_SETTABLE_SharedComponent>

      if (prop.HasName("UseNone")) {
        if (prop.IsQuery()) {
          return "" + useNone;
        } else {
          useNone = (prop.GetBoolean());
        }
      }
      else if (prop.HasName("AcceptAnyServerCert") || prop.HasName("SSHAcceptAnyServerHostKey")) {
        if (prop.IsQuery()) {
          return "" + acceptAnyHostKey;
        } else {
          SetHostKeyTrusted(prop.GetBoolean());
        }
      }
      else if (prop.HasName("SSHAcceptServerHostKeyFingerPrint")) {
        if (prop.IsQuery()) {
          return acceptedFingerprints;
        } else {
          acceptedFingerprints = prop.GetValue();
        }
      }
      else if (prop.HasName("SSHAcceptServerCAKey")) {
        if (prop.IsQuery()) {
          return GetServerCaKey();
        } else {
          SetServerCaKey(prop.GetValue());
        }
      }
      else if (prop.HasName("DoNotRepeatAuthMethods")) {
        if (prop.IsQuery()) {
          return "" + doNotRepeatAuthMethods;
        } else {
          doNotRepeatAuthMethods = prop.GetBoolean();
        }
      }
      //</CODE_SETTABLE_SharedComponent>

      //<CODE_SETTABLE_SSHClient>

      else if (prop.HasName("ClientSSHVersion") || prop.HasName("ClientSSHVersionString")) {
        if (prop.IsQuery()) {
          return base.GetOwnVersion();
        } else {
          SetOwnVersion(prop.GetValue());
        }
      }
      else if (prop.HasName("KerberosRealm")) {
        if (prop.IsQuery()) {
          return kerberosRealm;
        } else {
          kerberosRealm = prop.GetValueOrNull();
        }
      }
      else if (prop.HasName("KerberosDelegation")) {
        if (prop.IsQuery()) {
          return "" + kerberosDelegation;
        } else {
          kerberosDelegation = prop.GetBoolean();
        }
      }
      else if (prop.HasName("GSSAPIMechanisms")) {
        if (prop.IsQuery()) {
          return "" + GetGssapiMechanisms();
        } else {
          SetGssapiMechanisms(prop.GetInt32());
        }
      }
      else if (prop.HasName("KerberosCacheCredentials")) {
        if (prop.IsQuery()) {
          return "" + GssapiContext.GetCacheCredentials();
        } else {
          GssapiContext.SetCacheCredentials(prop.GetBoolean());
        }
      }
      else if (prop.HasName("KerberosCacheExpiration")) {
        if (prop.IsQuery()) {
          return "" + GssapiContext.GetCacheExpiration();
        } else {
          GssapiContext.SetCacheExpiration(prop.GetInt32());
        }
      }
      else if (prop.HasName("KerberosReleaseCachedCredentials")) {
        GssapiContext.ReleaseCachedCredentials();
      }
      else if (prop.HasName("PreferredDHGroupBits")) {
        if (prop.IsQuery()) {
          return "" + PreferredGroupBits;
        } else {
          PreferredGroupBits = KexUtil.ClampGroupBits(prop.GetInt32());
        }
      }
      else if (prop.HasName("AllowRejectedSignature")) {
        if (prop.IsQuery()) {
          return "" + allowRejectedSignature;
        } else {
          allowRejectedSignature = prop.GetBoolean();
        }
      }
      else if (prop.HasName("UpdateTerminalSize") && !prop.IsQuery()) {
        string attrs = prop.GetValue();
        string[] attrsa = CertificateEncoding.Split(attrs, ",");
        if(attrsa.Length == 4)  {
          UpdateTerminalSize(GetChannel(attrsa[0]), (int)CertificateEncoding.ParseLong(attrsa[1]), (int)CertificateEncoding.ParseLong(attrsa[2]), CompareIgnoreCase(attrsa[3], "true") == 0);
        }
      }
      else if (prop.HasName("SignedSSHCert")) {
        if (prop.IsQuery()) {
          return "" + this.signedCert;
        } else {
          this.signedCert = prop.GetValue();
        }
      }
      //</CODE_SETTABLE_SSHClient>
      else {
        return base.HandleOption(prop);
      }
  
      return "";
    }
  
    //<CODE_LIVE>

    public void ConnectAs(string host, int port) {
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

    public void ChangeConnection(bool newValue) {
      lock(StateLock) {
        if (newValue) {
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
          Channels.Clear();
          this.SetConnectionState(false);
        }
      } // lock
    }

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

    //</CODE_LIVE>

    public string FormatValue(string shell) {
      SshChannel c = OpenChannel(shell, null);
      return "" + c.GetLocalNumber();
    }

    public string FormatValueWith(string command, int pty, string term, int dpyWindow) {
      SshChannel c = OpenExecChannel(command, pty, term, dpyWindow);
      return "" + c.GetLocalNumber();
    }

    public void OpenTerminal(string host, string term, int row, int col, bool pixel, string modes) {
      this.OpenPseudoTerminal(GetChannel(host), term, row, col, pixel, modes);
    }

    public void RequestService(string host, string service, string subSystemName) {
      this.StartChannelService(GetChannel(host), service, subSystemName);
    }

    protected internal override void UseDefaultPort() {
      this.SetDefaultPort(22);
    }

    protected internal override string ChooseAlgorithms(string[] serverVersions, string[] clientVersions) {
      return PacketTypeHelper.FindCommonAlgorithm(serverVersions, clientVersions);
    }

    //<CODE_CALLBACKS>
    public override void SetClientPublicValue(BigNumber o) {
      this.ClientPublicValue = o;
    }

    public override void SetServerPublicValue(BigNumber o) {
      this.ServerPublicValue = o;
    }

    public override void ComputeClientSharedSecret() {
      this.SharedSecret = this.ServerPublicValue.ModPow(this.SecretExponent, this.GroupPrime);
    }

    public override void SetPeerServerVersion(string m) {
      this.ServerVersionLine = m;
    }

    public override void SetVersionString(string m) {
      this.ClientVersionLine = m;
    }

    public override string GetVersionString() {
      return this.ClientVersionLine;
    }

    public override void SetClientKeyInit(byte[] m) {
      this.ClientKexInit = m;
    }

    public override void SetServerKeyInit(byte[] m) {
      this.ServerKexInit = m;
    }

    protected internal override void StartKeyExchange(DataArgs m) {
      base.StartKeyExchange(m);
      if (KexUtil.IsGroupExchange(KexAlgorithm)) { // group-exchange method.
        SendGroupKeyExchangeInit();
      }
      else { // normal method of exchange
        this.InitializeGroup14();
        this.OnStatus("Sending Diffie-Hellman key exchange initialization request.");
        DataArgs i = PacketTypeHelper.CreateMessage(30);
        i.WriteString(GetClientPublicValue().ToByteArray());
        this.WritePacket(i, true);
      }
    }

    protected internal void SendGroupKeyExchangeInit() {
      this.OnStatus("Sending Diffie-Hellman Group key exchange initialization request.");
      DataArgs i = PacketTypeHelper.CreateMessage(34);
      i.WriteUInt32(1024);
      i.WriteUInt32(this.PreferredGroupBits);
      i.WriteUInt32(8192);
      this.WritePacket(i, true);
    }

    protected internal void ProcessGroupParameters(DataArgs m) { // process second group exchange message
      this.GroupPrime = new BigNumber(1, m.ReadStringBytes());
      this.GroupGenerator = new BigNumber(1, m.ReadStringBytes());
      int bitSize = this.GroupPrime.GetBitLength();
      try {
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
      this.SetSecretExponent(new BigNumber(CryptoHelper.GetRandomBytes(bitSize / 8)));
      this.OnStatus("Sending Diffie-Hellman group exchange init message. " 
        + "Server selected safe prime with order of " + bitSize + " bits.");
    
      DataArgs j = PacketTypeHelper.CreateMessage(32);
      j.WriteString(this.ClientPublicValue.ToByteArray());
      this.WritePacket(j, true);
    }

    protected internal void VerifyKeyExchangeReply(DataArgs m) {
      this.OnStatus("Verifying server's Diffie-Hellman key exchange response.");
      byte[] rhb = m.ReadStringBytes();
      this.SetHostKeyBlob(rhb);
      byte[] hostKey = rhb;
      byte[] caKey = SessionState.EmptyBytes;
      bool bAllowRejectedSignature = false;
      if(CertificateEncoding.EqualsIgnoreCase(HostKeyAlgorithm, "ssh-rsa-cert-v01@openssh.com")) {
        Hashtable cva = ParseSignedHostKey(rhb);
        hostKey = (byte[])SessionLock.Get(cva, "HostKey");
        caKey = (byte[])SessionLock.Get(cva, "CAKey");
        bAllowRejectedSignature = CertificateEncoding.EqualsIgnoreCase("true", (string)SessionLock.Get(cva, "Result"));
      
      }

      if (this.serverHostKey == null) {
        this.serverHostKey = new CertificateEntry(10, hostKey, "", "");
        bool[] accept = new bool[]{this.acceptAnyHostKey};
        if (this.trustedHostKey != null) {
          PublicKey rhfCertHash = this.trustedHostKey.GetPublicKey();
          PublicKey rhfServerCertHash = this.serverHostKey.GetPublicKey();
          if (rhfCertHash != null && rhfServerCertHash != null) {
            accept[0] = rhfCertHash.Equals(rhfServerCertHash);
          }
        }
    
        byte[] uHostKeyFp = CertificateEncoding.Encode(8, CertificateEncoding.Encode(6, hostKey));
        String hostKeyFp = "";
        int i = 0;
        while (i < uHostKeyFp.Length) {
          hostKeyFp += (char)uHostKeyFp[i++];
          hostKeyFp += (char)uHostKeyFp[i++];
          if (i < uHostKeyFp.Length) {
            hostKeyFp += ":";
          }
        }
        if ((object) this.acceptedFingerprints != null && this.acceptedFingerprints.Length > 0) {
          String[] fprint_list = CertificateEncoding.Split(this.acceptedFingerprints, ",", true, false);
          for(i = 0; fprint_list != null && i < fprint_list.Length; ++i) {
            accept[0] |= CertificateEncoding.EqualsIgnoreCase(hostKeyFp, fprint_list[i]);
          }
        }
    
        // check host CA key
        if (!accept[0] && bAllowRejectedSignature != false && caKey.Length > 0 && !CertificateEncoding.IsNullOrEmpty(this.serverCaKey)) {
          if (CertificateEncoding.BytesEqual(caKey, ParseSignedCert(this.serverCaKey, null))) accept[0] = true;
        }
        this.VerifyServerAuthentication(rhb, hostKeyFp, HostKeyAlgorithm, accept);
        if (!accept[0]) {
          String exceptionMessage = "Server's host key has been rejected by user.";
          throw new ScpException(1030, exceptionMessage);
        }
      }
      else {
        this.OnStatus("Verifying that server's host key matches original.");
          
        CertificateEntry newCert = new CertificateEntry(10,hostKey, "", "");
        PublicKey receivedHash = newCert.GetPublicKey();
        PublicKey originalHash = this.serverHostKey.GetPublicKey();
        bool identicalHash = false;
    
        if (receivedHash != null && originalHash != null) {
          identicalHash = receivedHash.Equals(originalHash);
        }
       
        if (!identicalHash) {
          String exceptionMessage = "Server's host key was different during key renegotiation.";
          throw new ScpException(1030, exceptionMessage);
        }
        else {
          this.OnStatus("Verified server's host key matched original.");
        }
      }
    
      this.SetServerPublicValue(new BigNumber(1, m.ReadStringBytes()));
      byte[] rawSig = m.ReadStringBytes();
      this.ComputeExchangeHash();
      String serverSigAlgName = HostKeyAlgorithm.Equals("ssh-rsa-cert-v01@openssh.com") ? "ssh-rsa" : HostKeyAlgorithm;
      if (!this.VerifyRsaSignature(this.serverHostKey, serverSigAlgName, rawSig, this.GetExchangeHash())) {
        String exceptionMessage = "Cannot verify server host key.";
        throw new ScpException(1031, exceptionMessage);
      }
    
      this.OnStatus("Diffie-Hellman key exchange complete. Calculating key sets.");
    
      this.DeriveKeys();
    
      if (!this.yz) {
        this.SendNewKeys(); // send new key to SSH host
      }
    }

    protected internal override void SendNewKeys() {
      this.OnStatus("Sending new key packet to server. Setting client keys.");
      this.WritePacket(PacketTypeHelper.CreateMessage(21), true);
      this.SetOutgoingCipher(this.ClientToServerCipher, this.ClientToServerKey, this.ClientToServerIv, this.ClientToServerMac, this.ClientToServerMacKey, this.ClientToServerCompression);
    }

    protected internal override void ReceiveNewKeys() {
      this.OnStatus("Received new key packet from server. Setting server keys.");
      this.SetIncomingCipher(this.ServerToClientCipher, this.ServerToClientKey, this.ServerToClientIv, this.ServerToClientMac, this.ServerToClientMacKey, this.ServerToClientCompression);
    }

    protected internal void AuthenticateUser(string serviceName) {
      this.RequestServiceAndWait("ssh-userauth");
      this.OnStatus("Authenticating user for service \"" + serviceName + "\".");
      DataArgs ui = PacketTypeHelper.CreateMessage(50);
      ui.WriteString(this.userName, "UTF-8");
      ui.WriteString(serviceName, "US-ASCII");
      if (useNone) {
        ui.WriteString("none", "US-ASCII"); 
      }
      else {
        ui.WriteString("");
        ui.WriteBoolean(false);
      }
    
      this.OnStatus("Requesting user's authentication mechanism list from SSH host.");
      DataArgs rb1 = this.SendAndWait(ui, new byte[]{52, 51});
      String authMechs = "";
      if (PacketTypeHelper.GetMessageType(rb1) != 52) {
        authMechs = rb1.ReadString();
      }
      bool[] bAlreadyTried = {true, false, false, false, false, false, false};
      while (PacketTypeHelper.GetMessageType(rb1) != 52) {
        string[] authList = CertificateEncoding.Split(authMechs, ",");
        string activeMechanism = "Anonymous";
    
        ui = PacketTypeHelper.CreateMessage(50);
        ui.WriteString(this.userName, "UTF-8");
        ui.WriteString(serviceName, "US-ASCII");
        if (this.GetAuthenticationType() == 6) {
          this.OnStatus("Attempting custom authentication.");
          while (true) {
            string[] customMethods = {this.ToHex(rb1.ToArray())};
            this.RequestCustomAuth(customMethods);
            ui = new DataArgs();
            ui.WriteUInt32(0);     
            ui.WriteLowByte(0);
            ui.WriteBytes(this.ParseHex(customMethods[0]));
            rb1 = this.SendAndWait(ui, SessionState.EmptyBytes);
            if (PacketTypeHelper.GetMessageType(rb1) == 52 || PacketTypeHelper.GetMessageType(rb1) == 51) break;
          }
        }
       
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "publickey") && GetPrivateKeyState() != 0 && !bAlreadyTried[3]) {
          activeMechanism = "Public key";
          this.OnStatus("Attempting public key authentication.");
          byte[] pbkey = SessionState.EmptyBytes;
          string signAlgName = "";
          if (!CertificateEncoding.IsNullOrEmpty(this.signedCert)) {
            string[] out_signAlg = new String[1];
            pbkey = ParseSignedCert(this.signedCert, out_signAlg);
            signAlgName = out_signAlg[0];
            if(pbkey.Length == 0) this.OnStatus("Failed to parse 'SignedSSHCert': \"" + signedCert + "\".");
          } else {
            pbkey = this.GetPublicKeyBlob();
            if (GetPrivateKeyState() == 1) {
              signAlgName = "ssh-rsa";
            }
            else {
              signAlgName = "ssh-dss";
            }
          }
          ui.WriteString("publickey", "US-ASCII");
          ui.WriteBoolean(false);
          ui.WriteString(signAlgName);
          ui.WriteString(pbkey);
          rb1 = this.SendAndWait(ui, new byte[]{60, 51 , 52});
          if (PacketTypeHelper.GetMessageType(rb1) == 60) {
            // Create the payload which will be sent along with 
            // SSH_MSG_USERAUTH_REQUEST in order to get a signature.
            ui = PacketTypeHelper.CreateMessage(50);
            ui.WriteString(this.userName, "UTF-8");
            ui.WriteString(serviceName, "US-ASCII");
            ui.WriteString("publickey", "US-ASCII");
            ui.WriteBoolean(true);
            ui.WriteString(signAlgName);
            ui.WriteString(pbkey);
    
            DataArgs q = new DataArgs();
            q.WriteString(this.GetSessionId());
            q.WriteBytes(ui.GetBytes(5));
            this.AppendSignature(ui, q.ToArray());
            rb1 = this.SendAndWait(ui, new byte[]{52, 51});
            if (PacketTypeHelper.GetMessageType(rb1) == 51 && this.allowRejectedSignature) {
              rb1 = PacketTypeHelper.CreateMessage(52);
            }  
          }
          if (doNotRepeatAuthMethods) {
            bAlreadyTried[3] = true;
          }
        }
        // gssapi-with-mic auth
        else if (SessionState.GssapiAvailable && CertificateEncoding.ContainsIgnoreCase(authList, "gssapi-with-mic") && this.GetAuthenticationType() == 5 && !bAlreadyTried[5]) {
          activeMechanism = "GSS-API with MIC";
          this.OnStatus("Attempting GSS-API with MIC authentication.");
          ui.WriteString("gssapi-with-mic", "US-ASCII");
          GssapiContext serverHash = new GssapiContext();
          try {
            String[] mechs = KexUtil.GetMechanismOids(this.GetGssapiMechanisms());
            ui.WriteUInt32(mechs.Length);
            for (int i = 0; i < mechs.Length; i++) {
              GssBuffer mech = new GssBuffer();
              mech.SetOid(mechs[i]);
              ui.WriteString(mech.GetEncoded());
            }
            rb1 = this.SendAndWait(ui, new byte[]{60, 51});
            if (PacketTypeHelper.GetMessageType(rb1) == 60) {
              bool validated = true;
              String realm = this.kerberosRealm;
              serverHash.SetMechanism(KexUtil.DecodeOid(rb1.ReadStringBytes()));
              validated = serverHash.IsKerberos();
              bool useCustomTickets = ((object)this.GetPassword() != null && this.GetPassword().Length > 0);
              if (validated && (realm == null || realm.Length == 0) && (base.GetServicePrincipalName() == null || base.GetServicePrincipalName().Length == 0 || useCustomTickets)) {
                this.OnStatus("Looking up default Kerberos Realm.");
                realm = serverHash.GetDefaultRealm(null);
              }
              if (realm != null && realm.Length > 0) { 
                this.OnStatus("Using Kerberos Realm '" + realm + "'.");
              }
              if (useCustomTickets) { 
                serverHash.SetCredentials(this.GetUsername() + (validated ? "@" + realm : ""), null, this.GetPassword());
              }
              String host = base.GetServicePrincipalName();
              if (validated && (host == null || host.Length == 0)) {
                host = "host/" + base.GetHost() + "@" + realm;
              }
              if (validated) {
                this.OnStatus("Acquiring client Kerberos credentials with service principal '" + host + "'.");
              }
              DataArgs uip = new DataArgs();
              uip.WriteString(this.GetSessionId());
              uip.WriteByte(50);
              uip.WriteString(this.userName, "UTF-8");
              uip.WriteString(serviceName, "US-ASCII");
              uip.WriteString("gssapi-with-mic");
              serverHash.AcquireCredentials(host, false);
              byte[] nextSequence = null, mic = null;
              bool bMoreWork = true;
              while (bMoreWork) { 
                this.OnStatus("Calling InitializeSecurityContext." + ((nextSequence != null) ? " Server Token has " + nextSequence.Length + " bytes." : ""));
                bMoreWork = serverHash.ProcessToken(host, kerberosDelegation, false, nextSequence, out mic);
                if (bMoreWork) {
                  ui = PacketTypeHelper.CreateMessage(61);
                  ui.WriteString(mic);
                  rb1 = this.SendAndWait(ui, new byte[]{61, 51});
                  if (PacketTypeHelper.GetMessageType(rb1) != 61) {
                    this.OnStatus("GSSAPI-WITH-MIC authentication failed - invalid server response");
                    break;
                  }
                  nextSequence = rb1.ReadStringBytes();
                }
              }
              if (mic != null && mic.Length > 0) {
                ui = PacketTypeHelper.CreateMessage(61);
                ui.WriteString(mic);
                this.WritePacket(ui);
              }
              this.OnStatus("Authenticating with username '" + serverHash.GetUserName() + "'.");
              this.OnStatus("Signing GSSAPI MIC packet.");
              byte[] mic1 = serverHash.GetMic(uip.ToArray());
              ui = PacketTypeHelper.CreateMessage(66);
              ui.WriteString(mic1);
              rb1 = this.SendAndWait(ui, new byte[]{52, 51, 64});
            }
          }
          finally {
            serverHash.Close();
          }
          if (doNotRepeatAuthMethods) {
            bAlreadyTried[5] = true;
          }
        }
        // Password authentication
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "password") &&
            (object)this.userPassword != null &&
            this.userPassword.Length > 0 && 
            !bAlreadyTried[2]) {
          activeMechanism = "Password";
          this.OnStatus("Attempting password authentication.");
          ui.WriteString("password", "US-ASCII");
          ui.WriteBoolean(false);
          ui.WriteString(this.userPassword, "UTF-8");
          rb1 = this.SendAndWait(ui, new byte[]{52, 51, 60});
          if (PacketTypeHelper.GetMessageType(rb1) == 60) {
            this.OnStatus("SSHHost has requested that the user change their password.");
    
            // The SSH Host has requested the user change their password.
            String[] password = {""}; 
            RequestKeyboardInteractive("", "Please enter a new password.", "New password: ", password, true);
            if (password[0] == null) {
              // No event handler indicated, attempt empty string
              password[0] = "";
            }
            this.OnStatus("Requesting new user password.");
            ui = PacketTypeHelper.CreateMessage(50);
            ui.WriteString(this.userName, "UTF-8");
            ui.WriteString(serviceName, "US-ASCII");
            ui.WriteString("password", "US-ASCII");
            ui.WriteBoolean(true);
            ui.WriteString(this.userPassword, "UTF-8");
            ui.WriteString(password[0], "UTF-8");
            
            rb1 = this.SendAndWait(ui, new byte[]{52, 51});
            if (PacketTypeHelper.GetMessageType(rb1) != 51) {
              this.userPassword = password[0];
            }
          }
          if (doNotRepeatAuthMethods) {
            bAlreadyTried[2] = true;
          }
        }
        // Keyboard-interactive auth.
        else if (CertificateEncoding.ContainsIgnoreCase(authList, "keyboard-interactive") &&
            !bAlreadyTried[4]) {
          activeMechanism = "Keyboard-Interactive";
          this.OnStatus("Attempting keyboard-interactive authentication.");
          ui.WriteString("keyboard-interactive", "US-ASCII");
          ui.WriteString("");
          ui.WriteString("");
          rb1 = this.SendAndWait(ui, new byte[]{52, 60, 51});
          while (PacketTypeHelper.GetMessageType(rb1) == 60) {
            String name = rb1.ReadString();
            String instructions = rb1.ReadString();
            rb1.ReadString();
            int numPrompts = rb1.ReadUInt32();
            String[] password = {""}; 
            ui = PacketTypeHelper.CreateMessage(61);
            ui.WriteUInt32(numPrompts);
            if (numPrompts == 0) {
              RequestKeyboardInteractive(name, instructions, "", password, false);
            } else {
              for (int i = 0; i < numPrompts; i++) {
                String prompt = rb1.ReadString();
                bool echo = rb1.ReadBoolean();
                RequestKeyboardInteractive(name, instructions, prompt, password, echo);
                if (password[0] == null) {
                  // No event handler indicated, attempt empty string
                  password[0] = "";
                }
                ui.WriteString(password[0]);
              }
            }      
              
            rb1 = this.SendAndWait(ui, new byte[]{52, 60, 51});
          }
          if (doNotRepeatAuthMethods) {
            bAlreadyTried[4] = true;
          }
        }
        else {
          string exceptionMessage = "Cannot authenticate with provided credentials. " 
              + "The following authentication methods are available for this user: " 
              + authMechs + ".";
          throw new ScpException(1032, exceptionMessage);
        }

        // Check to see if the authentication succeeded.
        if (PacketTypeHelper.GetMessageType(rb1) == 51) {
          authMechs = rb1.ReadString();
          bool rbValidated = rb1.ReadBoolean();
          if (!rbValidated) {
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

    protected internal void OpenPseudoTerminal(SshChannel c, string terminalType, int row, int col, bool pixel, string terminalModes) {
      int channel = c.GetLocalNumber();
      this.OnStatus("Attempting to open " + terminalType + " terminal for channel [" + channel + "].");
      DataArgs rh = PacketTypeHelper.CreateMessage(98);
      rh.WriteUInt32(c.GetRemoteNumber());
      rh.WriteString("pty-req");
      rh.WriteBoolean(true);
      rh.WriteString(terminalType);
      rh.WriteUInt32(pixel ? 0 : col);
      rh.WriteUInt32(pixel ? 0 : row);
      rh.WriteUInt32(pixel ? col : 0);
      rh.WriteUInt32(pixel ? row : 0);
      rh.WriteString(terminalModes);
      DataArgs ri = this.SendAndWait(rh, new byte[]{99, 100});
      if (PacketTypeHelper.GetMessageType(ri) == 100) {
        String exceptionMessage = "Could not open " + terminalType + " terminal for channel [" + channel + "].";
        throw new ScpException(1033, exceptionMessage);
      }
      this.OnStatus("Successfully opened " + terminalType + " terminal for channel [" + channel + "].");
    }

    protected internal void UpdateTerminalSize(SshChannel c, int row, int col, bool pixel) {
      int channel = c.GetLocalNumber();
      this.OnStatus("Attempting to update terminal size for channel [" + channel + "].");
      DataArgs rh = PacketTypeHelper.CreateMessage(98);
      rh.WriteUInt32(c.GetRemoteNumber());
      rh.WriteString("window-change");
      rh.WriteBoolean(false);
      rh.WriteUInt32(pixel ? 0 : col);
      rh.WriteUInt32(pixel ? 0 : row);
      rh.WriteUInt32(pixel ? col : 0);
      rh.WriteUInt32(pixel ? row : 0);
        
      this.WritePacket(rh);
      this.OnStatus("Successfully update terminal size for channel [" + channel + "].");
    }

    protected internal void StartChannelService(SshChannel c, string service, string subSysName) {
      string subService = "";
      if (CertificateEncoding.EqualsIgnoreCase(service, "subsystem") && subSysName != null && subSysName.Length > 0) {
        subService = subService + subSysName + " ";
      }
      subService += service;
      
      int channel = c.GetLocalNumber();
      this.OnStatus("Attempting to start service \"" + subService + "\" on channel [" + channel + "].");
      DataArgs rh = PacketTypeHelper.CreateMessage(98);
      rh.WriteUInt32(c.GetRemoteNumber());
      rh.WriteString(service);
      rh.WriteBoolean(true);
      if (subSysName != null && subSysName.Length > 0) {
        rh.WriteString(subSysName, this.GetEncodingName());
      }

      DataArgs ri = this.SendAndWait(rh, new byte[]{99, 100});
      if (PacketTypeHelper.GetMessageType(ri) == 100) {
        String exceptionMessage = "Channel request failed: could not start \"" + subService + "\".";
        throw new ScpException(1033, exceptionMessage);
      }
      this.OnStatus("Successfully started service \"" + subService + "\" on channel [" + channel + "].");
    }

    protected internal override bool HandleMessage(DataArgs m) {
      if (this.KexState != 4) {
        return this.HandleKeyExchangeMessage(m);
      }
      else {
        switch (PacketTypeHelper.GetMessageType(m)) {
    
        case 53 : { // SSH_MSG_USERAUTH_BANNER
            this.OnStatus("Userauth banner: " + m.ReadString("UTF-8"));
          }
          break;
        case 64 : { // SSH_MSG_USERAUTH_GSSAPI_ERROR
            //process and throw an exception with the error
            string exceptionMessage = "(" + m.ReadUInt32() + "." + m.ReadUInt32() + ") " + m.ReadString("UTF-8");
            this.OnError(1032, exceptionMessage);
          }
          break;
        default : 
          {
            return base.HandleMessage(m);
          }
        }
        return true;
      }
    }

    protected internal byte[] ParseSignedCert(string cert, string[] arrOut_signAlg) {
      try {
        if(CertificateEncoding.IsNullOrEmpty(cert)) return SessionState.EmptyBytes;
        String[] infl = CertificateEncoding.Split(cert, " ", true, false);
        if(infl.Length != 3) return SessionState.EmptyBytes;
        if(arrOut_signAlg != null && arrOut_signAlg.Length > 0) arrOut_signAlg[0] = infl[0]; //send back the cert header
        return CertificateEncoding.FromBase64(infl[1]);
      }
      catch (System.Exception) {
          return SessionState.EmptyBytes;
      }
    }

    private string FormatTimestamp(long j) {
      UnixTime calSSH = (new UnixTime("19700101000000+00:00")).AddSeconds((int)j);
      return calSSH.Format("yyyy-MM-dd HH:mm:ss");
    }

    protected internal Hashtable ParseSignedHostKey(byte[] rhb) {
      Hashtable r = new Hashtable();
      SessionLock.Set(r, "HostKey", rhb);
      SessionLock.Set(r, "CAKey", SessionState.EmptyBytes);
      SessionLock.Set(r, "Result", "True"); 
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
        reader = new DataArgs(rhb);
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
          SessionLock.Set(r, "Result", "False"); 
        }
        else {
          
          int signedLength;
          byte[] signedData;
          signedLength = reader.GetPosition();
          reader.Rewind();
          signedData = reader.ReadBytes(signedLength);
          signatureBlob = reader.ReadStringBytes();
          caKeyReader = new DataArgs(signatureBlob);
          string signatureType;
          byte[] signature;
          signatureType = caKeyReader.ReadString();
          signature = caKeyReader.ReadStringBytes();
          if (!CryptoHelper.VerifyRsaSignature(new System.Security.Cryptography.RSAParameters {Exponent = caExponent, Modulus = caModulus}, signature, signedData, CryptoHelper.GetSignatureHashName(signatureType))) {
            this.OnStatus("Failed to verify signed host key.");
            SessionLock.Set(r, "Result", "False"); 
          }
        }
        
        // create host key in ssh-rsa format
      
        caKeyReader = new DataArgs();
        caKeyReader.WriteString("ssh-rsa");
        caKeyReader.WriteString(exponent);
        caKeyReader.WriteString(modulus);
      
        SessionLock.Set(r, "HostKey", caKeyReader.ToArray());
        SessionLock.Set(r, "CAKey", caKeyBlob);

      }
      catch (System.Exception e) {
        this.OnStatus("Failed to parse signed host key: " + ScpException.GetErrorText(e));
        SessionLock.Set(r, "Result", "False"); 
      }
    
      return r;
    }

    private bool HandleKeyExchangeMessage(DataArgs m) {
      if (KexUtil.IsGroupExchange(KexAlgorithm)) {
        switch (PacketTypeHelper.GetMessageType(m)) {
        case 31 : {
            if (this.KexState != 1) {
              String exceptionMessage = "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.ProcessGroupParameters(m);
            this.KexState = 2;
          }
          break;
        case 33 : {
            if (this.KexState != 2) {
              String exceptionMessage = 
                "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.VerifyKeyExchangeReply(m);
            this.KexState = 3;
          }
          break;
        case 32 :
        default : 
          {
            return base.HandleMessage(m);
          }
        }
      }
      else {
        switch (PacketTypeHelper.GetMessageType(m)) {
        case 31 : {
            if (this.KexState != 1) {
              String exceptionMessage = 
                "Received unexpected message SSH_MSG_KEXDH_REPLY from server.";
              throw new ScpException(13003, exceptionMessage);
            }
            this.VerifyKeyExchangeReply(m);
            this.KexState = 3;
            break;
          }
        default : {
            return base.HandleMessage(m);
          }
        }
      }
      return true;
    }

    // EXTERNAL INTERFACES AND SINGLE-CHANNEL CALL HANDLERS
    public override void OnConnected(int statusCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireConnected(statusCode, description);
      }
    }
  
    public override void OnConnectionStatus(string message, int messageType, string logLevel, string logType) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireConnectionStatus(message, messageType, logLevel);
      }
    }

    public override void OnDisconnected(int statusCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireDisconnected(statusCode, description);
      }
    
      // clean up any active channels
      Hashtable channels = this.GetChannels();
      IEnumerator en = SessionLock.GetKeySnapshot(channels);
      while (en.MoveNext()) {
        String channelKey = (String)en.Current;
        channels.Remove(channelKey);
      }
    
    }
  
    public override void OnError(int errorCode, String description) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireError(errorCode, description);
      }
    }
  
    protected internal override void OnChannelOpened(SshChannel c) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelOpened("" + c.GetLocalNumber());
      }
    }
      
    protected internal override void OnChannelClosed(SshChannel c) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelClosed("" + c.GetLocalNumber());
      }
    }
      
    protected internal override void OnChannelEof(SshChannel c) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelEOF("" + c.GetLocalNumber());
      }
    }
  
    protected internal override void OnChannelData(SshChannel c, DataArgs rh) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelData(c.GetId(), rh.ReadStringBytes());
      }
    }
  
    protected internal override void OnChannelRequest(SshChannel c, string requestType, DataArgs rh, bool[] processed) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelRequest(c.GetId(), requestType, rh.ToArray(), processed);
      }
    }
  
    protected internal override void OnChannelRequested(SshChannel c, string requestType, DataArgs rh) {
      if (this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelRequested(c.GetId(), requestType, rh.ToArray());
      }
    }
      
    protected internal virtual void RequestCustomAuth(string[] customMethods) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHCustomAuth(customMethods);
      }
    }
  
    protected internal virtual void VerifyServerAuthentication(byte[] hostKey, string hostKeyFingerprint, string serverPublicKeyAlgorithm, bool[] accept) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHServerAuthentication(hostKey, hostKeyFingerprint, serverPublicKeyAlgorithm, accept);
      }
    }
    protected internal override void OnStatus(string message) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHStatus(message);
      }
    }
  
    protected internal virtual void RequestKeyboardInteractive(string name, string instructions, string prompt, string[] password, bool echo) {
      if (this.authEvents != null) {
        this.authEvents.FireSSHKeyboardInteractive(name, instructions, prompt, password, echo);
      }
    }
  
    protected internal override void OnChannelOpenRequest(string channelType, string remoteChannel, byte[] info, bool[] accept) {
      if(this.connectionEvents != null) {
        this.connectionEvents.FireSSHChannelOpenRequest(channelType, remoteChannel, info, accept);
      }
    }
  } // SSH_CLIENT
  //</CODE_CLASS_SSH_CLIENT>
} // App.Connections

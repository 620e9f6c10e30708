/*
 * Runs the server side of one SSH connection: key exchange, client authentication, channel and
 * forwarding requests, and outgoing channel data flow control. Messages arrive through
 * HandleMessage, which goes to the key-exchange state machine until KexState reaches 4 and to
 * service, global and base channel handling after that. PerformHandshake runs the base handshake
 * and then holds StateLock while the authentication loop runs. Decisions and events such as
 * credential checks, channel opens, forwards, data and logging are passed to the owning
 * SshServerHost, keyed by ConnectionId. The handler answers through one-element arrays that it may
 * set.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;


namespace App.Connections
{
	/// <summary>
	/// Server-side connection; a clone is never produced.
	/// </summary>
	internal class SshServerConnection : PacketTypeHelper, ICloneable
	{
		/// <summary>
		/// Owning host that every event is reported to; it stays null when the owner passed to the
		/// constructor is of another type.
		/// </summary>
		private SshServerHost server = null;
		
		/// <summary>
		/// Prefix of every channel id built here, as "ConnectionId.localId", and the key used in
		/// all reports to the server.
		/// </summary>
		protected internal string ConnectionId = null;
		// The number of authentication attempts to allow
		private int maxAuthAttempts = 3;
		/// <summary>
		/// Index passed to KexUtil.SelectMechanism to choose among the GSSAPI mechanisms the client
		/// offers.
		/// </summary>
		private int gssapiMechanismIndex = 0;
		private string servicePrincipal = "";
		/// <summary>
		/// Comma-separated list that AuthenticateClient places in its methods array, splits to test
		/// the requested method, and sends back in failure replies.
		/// </summary>
		private string allowedAuthMethods = "";
		/// <summary>
		/// Cleared and re-sent by CheckCredentials around each delegated check, so only a banner
		/// set during that check is sent.
		/// </summary>
		private string authBanner = "";
		
		// constructor, sets beginning state info (i.e. socket)
		internal SshServerConnection(object owner, Socket socket, string id) : base (owner, socket, id)
		{
			// A non-host owner leaves server null; NotifyError tests for this, and the other
			// report methods call through it directly.
			if (owner is SshServerHost)
				server = (SshServerHost)owner;
			
			ConnectionId = id;
		}
		
		/// <summary>
		/// Returns the ID of this connection.
		/// </summary>
		public string GetConnectionId()
		{
			return ConnectionId;
		}
		
		/// <summary>
		/// Returns the remote IP of this connection.
		/// </summary>
		public string GetPeerName()
		{
			return GetRemoteAddress();
		}
		
		public int GetGssapiMechanismIndex()
		{
			return gssapiMechanismIndex;
		}
		
		public void SetGssapiMechanismIndex(int value)
		{
			gssapiMechanismIndex = value;
		}
		
		/// <summary>
		/// Returns the allowed authentication methods.
		/// </summary>
		public string GetAllowedAuthMethods()
		{
			return allowedAuthMethods;
		}
		
		/// <summary>
		/// Sets the allowed authentication methods.
		/// </summary>
		public void SetAllowedAuthMethods(string value)
		{
			allowedAuthMethods = value;
		}
		
		public string GetServicePrincipal()
		{
			return servicePrincipal;
		}

		public void SetServicePrincipal(string value)
		{
			servicePrincipal = value;
		}

		public string GetAuthBanner()
		{
			return authBanner;
		}
		
		public void SetAuthBanner(string value)
		{
			authBanner = value;
		}
		
		/// <summary>
		/// Sets the maximum number of authentication attempts.
		/// </summary>
		public void SetMaxAuthAttempts(int value)
		{
			maxAuthAttempts = value;
		}
		
		/// <summary>
		/// Sets the timeout in seconds; a value of 0 or less is refused.
		/// </summary>
		public override void SetTimeout(int value)
		{
			if (value <= 0)
				throw new ScpException(202, "Timeout must be a positive value.");
			base.SetTimeout(value);
		}
		
		// Client thread
		override protected internal void PerformHandshake()
		{
			string message;
			try
			{
				// Runs on the client's thread. Authentication runs under StateLock, so other users
				// of that lock wait until it returns. WakeWaiters is reached only on success. Any
				// failure is logged and the connection is marked disconnected, and an ScpException
				// from that step is discarded so the original error is the one logged.
				SetConnectionState(true);
				base.PerformHandshake();
				// Service the requests from the client.
				lock (StateLock)
				{
					AuthenticateClient();
				}
				
				WakeWaiters();
			}
			catch (Exception e)
			{
				message = "SSH handshake failed: "+ScpException.GetErrorText(e);
				LogMessage(message);
				try
				{
					SetConnected(false, false);
				}
				catch (ScpException) { }
			}
		}
		
		override public void SetServerPublicValue(BigNumber value)
		{
			ServerPublicValue = value;
		}
		override public void ReceiveClientPublicValue(BigNumber value)
		{
			base.ClientPublicValue = value;
		}
		override public void ComputeSharedSecret()
		{
			// Shared secret = client public value ^ secret exponent mod GroupPrime; both the
			// exponent and the prime must already be set by the group setup.
			SharedSecret = base.ClientPublicValue.ModPow(base.SecretExponent, GroupPrime);
		}
		override public void SetPeerClientVersion(string value)
		{
			ClientVersionLine = value;
		}
		override public void SetOwnServerVersion(string value)
		{
			ServerVersionLine = value;
		}
		override public string GetOwnServerVersion()
		{
			return ServerVersionLine;
		}
		override public void SetOwnServerKexInit(byte[] value)
		{
			ServerKexInit = value;
		}
		override public void SetPeerClientKexInit(byte[] value)
		{
			ClientKexInit = value;
		}
		public string GetListenAddress()
		{
			return server.GetListenAddress();
		}
		public ArrayList GetAuthPrompts()
		{
			return server.GetAuthPrompts();
		}
		/// <summary>
		/// Passes the client's list first and the server's supported list second to
		/// FindCommonAlgorithm.
		/// </summary>
		override protected internal string NegotiateAlgorithm(string[] supported, string[] requested)
		{
			return PacketTypeHelper.FindCommonAlgorithm(requested, supported);
		}
		
		override protected internal void ProcessKeyExchangeInit(DataArgs packet)
		{
			// After the base class has chosen KexAlgorithm, a fixed group is set up at once unless
			// a group exchange was chosen; in that case the group is set later, when the client's
			// size request arrives.
			base.ProcessKeyExchangeInit(packet);
			if (!KexUtil.IsGroupExchange(KexAlgorithm))
				InitializeGroup14();
		}
		protected internal void HandleGroupExchangeRequest(DataArgs packet, bool oldRequest)
		{
			// Old-style requests carry only the preferred size, so the minimum and maximum are
			// fixed at 1024 and 8192. New-style requests read min, preferred and max in that
			// order. Only the preferred size affects which group is chosen.
			int groupIndex = -1;
			int i, bits;
			if(oldRequest)
			{
				OldGroupExchangeRequest = true;
				MinGroupBits = 1024;
			}
			else
			{
				OldGroupExchangeRequest = false;
				MinGroupBits = packet.ReadUInt32();
			}
			PreferredGroupBits = packet.ReadUInt32();
			if(oldRequest)
			{
				MaxGroupBits = 8192;
			}
			else
			{
				MaxGroupBits = packet.ReadUInt32();
			}
			
			LogMessage("Received Diffie-Hellman group exchange request ("+MinGroupBits+"<"+PreferredGroupBits+"<"+MaxGroupBits+").");
            
			// Picks the first group in KexUtil.GroupSizes whose size is at least the client's preferred
			// size; GroupSizes is assumed to be ordered from smallest to largest.
			for (i = 0; i < KexUtil.GroupSizes.Length; i++)
			{
				if (KexUtil.GroupSizes[i] >= PreferredGroupBits)
				{
					groupIndex = i;
					break;
				}
			}
			// No listed size reaches the preferred size. A preference under 1024 takes the first
			// group, any other takes the last. Example: a preferred size larger than every entry
			// takes the last, largest group.
			if (groupIndex < 0)
			{
				if (PreferredGroupBits < 1024)
				{
					groupIndex = 0;
				}
				else
				{
					groupIndex = KexUtil.GroupSizes.Length - 1;
				}
			}
			// The prime comes from a hex table entry and the generator is always 2. The secret
			// exponent is sized from the prime's actual bit length.
			GroupPrime = new BigNumber(KexUtil.GroupPrimes[groupIndex], 16);
			GroupGenerator = new BigNumber("2", 10);
			bits = GroupPrime.GetBitLength();
			InitializeGroupExchange(GroupPrime.GetBitLength());
			
			LogMessage("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of "+bits+" bits.");
			
			// The reply carries the chosen prime and generator. The client's public value comes
			// back in the message handled by HandleDhKeyExchange.
			packet = PacketTypeHelper.CreateMessage(31);
			packet.WriteString(GroupPrime.ToByteArray());
			packet.WriteString(GroupGenerator.ToByteArray());
			WritePacket(packet, true);
		}
		
		protected internal void InitializeGroupExchange(int bits)
		{
			try
			{
				// The hash follows the negotiated exchange algorithm: SHA-256 when it matches
				// KexUtil.GroupExchangeSha256, otherwise SHA-1.
				if (KexAlgorithm.Equals(KexUtil.GroupExchangeSha256))
				{
					ExchangeHashAlgorithm = CryptoHelper.CreateHash("SHA256");
				}
				else
				{
					ExchangeHashAlgorithm = CryptoHelper.CreateHash("SHA1");
				}

				// The secret exponent is bits/8 random bytes. For a 2048-bit prime that is 256
				// bytes.
				SetSecretExponent(new BigNumber(CryptoHelper.GetRandomBytes(bits / 8)));
			}
			catch (CryptographicException e)
			{
				// Hash or random failures are rethrown as ScpException 1006 so callers only see
				// one exception type.
				throw new ScpException(1006, "Cannot set diffie-hellman group: "+ScpException.GetErrorText(e));
			}
		}
		protected internal void HandleDhKeyExchange(DataArgs packet)
		{
			byte messageType;
			byte[] hostKey;
			DataArgs reply;
			string message;
			// The host key and the client's value are stored before ComputeExchangeHash so they
			// are in place when the hash is computed. The reply is signed over that hash.
			hostKey = GetPublicKeyBlob();
			messageType = 31;
			SetHostKeyBlob(hostKey);
			ReceiveClientPublicValue(new BigNumber(1, packet.ReadStringBytes()));
			ComputeExchangeHash();
			
			try
			{
				// Plain exchange replies with message 31 and group exchange with 33. The body is
				// the same: host key, server public value, signature.
				if (KexUtil.IsGroupExchange(KexAlgorithm))
					messageType = 33;
				
				reply = PacketTypeHelper.CreateMessage(messageType);
				reply.WriteString(hostKey);
				reply.WriteString(GetServerPublicValue().ToByteArray());
				AppendSignature(reply, GetExchangeHash());
				
				LogMessage("Sending Diffie-Hellman key exchange reply.");
				
				WritePacket(reply, true);
			
				LogMessage("Diffie-Hellman key exchange complete.");
                
				// Keys are derived only after the reply has been written. Any failure in this
				// block becomes ScpException 1000, with the cause's text in the message.
				DeriveKeys();
				
				// New keys are sent here only when DeferNewKeys is not set; otherwise they are sent at some
				// other point in the exchange.
				if (!DeferNewKeys)
				{
					SendNewKeys();
				}
			}
			catch (Exception e)
			{
				message = "Diffie-Hellman key exchange failed: "+ScpException.GetErrorText(e);
				throw new ScpException(1000, message);
			}
		}
		override protected internal void OnNewKeysReceived()
		{
			LogMessage("Received new key packet from client. Setting client keys.");
			// Only the incoming direction switches, using the client-to-server parameters, once
			// the client's new-keys message has arrived.
			this.SetIncomingCipher(ClientToServerCipher, ClientToServerKey, base.ClientToServerIv, ClientToServerMac, ClientToServerMacKey, ClientToServerCompression);
		}
		
		override protected internal void SendNewKeys()
		{
			LogMessage("Sending new key packet to client. Setting server keys.");
			// The message is written before the outgoing cipher changes, so it goes out under the
			// old keys and everything after it under the new ones.
			WritePacket(PacketTypeHelper.CreateMessage(21), true);
			SetOutgoingCipher(ServerToClientCipher, ServerToClientKey, ServerToClientIv, ServerToClientMac, ServerToClientMacKey, ServerToClientCompression);
		}
		
		override public SshChannel CreateChannel(string channelType)
		{
			// Searches for a free local id from ChannelCounter, wrapping modulo 100. Example:
			// counter 5 with ids 5 and 6 taken gives 7. Returning to the start means all 100 ids
			// are taken. The counter is left at the id that was picked.
			int id = ChannelCounter;
			// Find an open channel id.
			while(!(ChannelRegistry.Get(Channels, ""+id) == null))
			{
				id = (id+1)%100;
				if(id == ChannelCounter)
				{
					throw new ScpException(1020, "No channels available.");
				}
			}
			ChannelCounter = id;
			string localId = ""+ChannelCounter;
			string channelId = ConnectionId+"."+localId;
			LogMessage("Attempting to open \""+channelType+"\" channel ["+channelId+"].");
			SshChannel channel = new SshChannel(this, channelType, channelId);
			channel.SetLocalParameters(ChannelCounter, GetWindowSize(), GetMaxPacketSize());
			ChannelRegistry.Set(Channels, localId, channel);
			return channel;
		}
		override protected internal void HandleChannelOpen(DataArgs packet)
		{
			// Same search as CreateChannel. Running out does not throw here; it sets noChannels so
			// that a refusal is sent to the client.
			int id = ChannelCounter;
			bool noChannels = false;
			while(!(ChannelRegistry.Get(Channels, ""+id) == null))
			{
				id = (id+1)%100;
				if(id == ChannelCounter)
				{
					noChannels = true;
					break;
				}
			}
			// When no id is free, the counter ends where it started, on an id that is in use. No
			// channel is registered in that case, because noChannels forces a refusal.
			ChannelCounter = id;
			
			string localId = ""+ChannelCounter;
			string channelId = ConnectionId+"."+localId;
			string channelType = packet.ReadString();
			int senderChannel = packet.ReadUInt32();
			// The window size is an unsigned 32-bit value, so 2^31 or more stays positive.
			long windowSize = (uint)packet.ReadUInt32();
			int maxPacketSize = packet.ReadUInt32();
			byte[] extraData = packet.GetBytes(packet.GetPosition(), packet.GetLength()-packet.GetPosition());
			// accept stays false unless the server sets it, so a full table or a refusal both send
			// message 92.
			bool[] accept = new bool[1];
			if (!noChannels)
				ValidateChannelOpen(channelId, channelType, extraData, accept);
			if (!accept[0])
			{
				packet = PacketTypeHelper.CreateMessage(92);
				packet.WriteUInt32(senderChannel);
				if (noChannels)
				{
					// Reason 4 means no free local id and reason 2 means the server refused. Both
					// are followed by an empty language tag.
					packet.WriteUInt32(4);
					packet.WriteString("No channels available.");
				}
				else
				{
					packet.WriteUInt32(2);
					packet.WriteString("Connection denied by software.");
				}
				packet.WriteString("");
			}
			else
			{
				SshChannel channel = new SshChannel(this, channelType, channelId);
	  			// Channels opened by the client get a fixed local window of 0x100000 and max
	  			// packet of 0x4000, unlike CreateChannel, which uses GetWindowSize and
	  			// GetMaxPacketSize.
	  			channel.SetLocalParameters(ChannelCounter, 0x100000, 0x4000);
				channel.SetRemoteParameters(senderChannel, windowSize, maxPacketSize);
				ChannelRegistry.Set(Channels, localId, channel);
				packet = PacketTypeHelper.CreateMessage(91);
				packet.WriteUInt32(channel.GetRemoteNumber());
				packet.WriteUInt32(channel.GetLocalNumber());
				packet.WriteUInt32(channel.GetLocalWindow());
				packet.WriteUInt32(channel.GetLocalMaxPacket());
				// The server is told about the channel before the confirmation is written.
				OnChannelOpened(channel);
			}
			WritePacket(packet);
		}
		
		private void HandleServiceRequest(DataArgs packet)
		{
			string service = packet.ReadString();
			bool[] accept = new bool[1];			
			// Any service the server does not accept ends the connection with reason 7, not with a
			// reply.
			server.ReportServiceRequest(ConnectionId, service, accept);
			if(accept[0])
			{
				DataArgs reply = PacketTypeHelper.CreateMessage(6);
				reply.WriteString(service);
				WritePacket(reply);
			}
			else this.SendDisconnectAndClose(7, "Service \""+service+"\" is not available.");
		}
		
		private void AuthenticateClient()
		{
			// Each pass handles one request. attempts counts failed passes, and maxAuthAttempts of
			// zero or less means there is no limit.
			int attempts = 0;
			while(true)
			{
				DataArgs request = WaitForMessage(50);
				string user = request.ReadString();
				string service = request.ReadString();
				string method = request.ReadString().ToLower();
				// Kept as a one-element array so the handler can replace the allowed list. The
				// replacement is what the next failure reply sends.
				string[] methods = new string[]{GetAllowedAuthMethods()};
				bool[] success = new bool[1];
				bool[] partial = new bool[1];
				
				if (CertificateEncoding.EqualsIgnoreCase(method, "none"))
				{
					// A "none" request is checked with an empty credential. If it is refused, a
					// failure is sent and the next request is read in the same pass, without
					// counting an attempt.
					CheckCredentials(user, service, method, "", success, partial, methods);
					if (!success[0])
					{
						SendAuthFailure(methods, false);
						request = WaitForMessage(50);
						user = request.ReadString();
						service = request.ReadString();
						method = request.ReadString();
					}
				}
				if(!CertificateEncoding.EqualsIgnoreCase(method, "none"))
				{
					string[] allowed = CertificateEncoding.Split(methods[0], ",");
					bool hasSignature = false;
					// A method outside the allowed list leaves success false, so control goes to
					// the failure reply at the end of the pass.
					if(!CertificateEncoding.ContainsIgnoreCase(allowed, method))
					{
						// Its one failure reply is sent at the end of the pass.
					}
					else
					{
						if(CertificateEncoding.EqualsIgnoreCase(method, "password"))
						{
							// For "password" the flag is read and not used further; the password
							// string follows it.
							hasSignature = request.ReadBoolean();
							CheckCredentials(user, service, method, request.ReadString(), success, partial, methods);
						}
						else if(CertificateEncoding.EqualsIgnoreCase(method, "publickey"))
						{
							hasSignature = request.ReadBoolean();
							string algorithm = request.ReadString();
							byte[] keyBlob = request.ReadStringBytes();
							// The raw key blob is armored as an SSH2 public key text and turned
							// into a string so the handler can compare it as text.
							string publicKey = CertificateEncoding.FromLatin1Bytes(CertificateEncoding.Armor(keyBlob, "SSH2 PUBLIC KEY", 4));
							
							CheckCredentials(user, service, method, publicKey, success, partial, methods);
							if(success[0])
							{
								if(!hasSignature)
								{
									// Get the full client request to sign against.
									DataArgs keyOk = PacketTypeHelper.CreateMessage(60);
									keyOk.WriteString(algorithm);
									keyOk.WriteString(keyBlob);
									// The key was accepted without a signature, so message 60
									// returns the algorithm and key blob, and the client's next
									// request is read in full.
									request = SendAndWait(keyOk, 50);
									user = request.ReadString();
									service = request.ReadString();
									method = request.ReadString().ToLower();
									hasSignature = request.ReadBoolean();
									algorithm = request.ReadString();
									keyBlob = request.ReadStringBytes();
									// The signed request may name another user or key, so it is
									// checked again from a refusal.
									publicKey = CertificateEncoding.FromLatin1Bytes(CertificateEncoding.Armor(keyBlob, "SSH2 PUBLIC KEY", 4));
									success[0] = false;
									CheckCredentials(user, service, method, publicKey, success, partial, methods);
								}
							
								if(hasSignature && success[0])
								{
									// The signed data is the session id followed by the request
									// bytes up to the current read position, which is just before
									// the signature string.
									CertificateEntry key = new CertificateEntry(10, keyBlob, "", "*");
									DataArgs signedData = new DataArgs();
									signedData.WriteString(GetSessionId());
									signedData.WriteBytes(request.GetBytes(0, request.GetPosition()));
									byte[] data = signedData.ToArray();
									byte[] signature = request.ReadStringBytes();
									// A valid signature from an accepted key is the only way
									// publickey succeeds. The else branch clears success when no
									// signature arrived.
									success[0] = VerifyRsaSignature(key, algorithm, signature, data);
								}
								else
								{
									success[0] = false;
								}
							}
						}
						else if(CertificateEncoding.EqualsIgnoreCase(method, "keyboard-interactive"))
						{
							DataArgs infoRequest = PacketTypeHelper.CreateMessage(60);
							// The info request has an empty name, the listen address as
							// instruction and an empty language, then each prompt with its echo
							// flag.
							infoRequest.WriteString("", "UTF-8");
							infoRequest.WriteString(this.GetListenAddress(), "UTF-8");
							infoRequest.WriteString("");
							ArrayList prompts = GetAuthPrompts();
							infoRequest.WriteUInt32(prompts.Count);
							int i;
							for(i = 0; i < prompts.Count; i++)
							{
								AuthPrompt prompt = (AuthPrompt)prompts[i];
								infoRequest.WriteString(prompt.GetPrompt(), "UTF-8");
								infoRequest.WriteBoolean(prompt.GetEcho());
							}
							request = SendAndWait(infoRequest, 61);
							int responseCount = request.ReadUInt32();
							for(i = 0; i < responseCount; i++)
							{
								string response = request.ReadString("UTF-8");
								// Each answer is checked as "keyboard-interactive-N", counting
								// from 1, and the loop stops at the first refusal. With zero
								// answers, success stays false.
								CheckCredentials(user, service, "keyboard-interactive-"+(i+1), response, success, partial, methods);
								if(!success[0])
								{
									break;
								}
							}
							if(success[0])
							{
								// After every answer has passed, one last check with the plain
								// method name and an empty credential decides the result.
								CheckCredentials(user, service, "keyboard-interactive", "", success, partial, methods);
							}
						}
						else if(SessionState.GssapiAvailable && CertificateEncoding.EqualsIgnoreCase(method, "gssapi-with-mic"))
						{
							AuthenticateGssapi(user, service, request, success, partial, methods);
						}
					}
				}
			
				if(success[0])
				{
					WritePacket(PacketTypeHelper.CreateMessage(52));
					if(ClientToServerCompression.Equals("zlib@openssh.com")) ThrowCompressionNotSupported();
					break;
				}
				SendAuthFailure(methods, partial[0]);
				// Example: with a limit of 3, the third failed pass sends the failure, disconnects
				// with reason 11 and throws 1300.
				if(maxAuthAttempts > 0 && ++attempts >= maxAuthAttempts)
				{
					this.SendDisconnectAndClose(11, "The maximum number of authentication attempts has been reached.");
					throw new ScpException(1300, "Could not authenticate client.");
				}
			}
		}

		private void AuthenticateGssapi(string user,
			string service,
			DataArgs packet,
			bool[] success,
			bool[] partial,
			string[] methods)
		{
			// Chooses a mechanism from those in the request, using the configured index.
			string mechanism = KexUtil.SelectMechanism(packet, this.GetGssapiMechanismIndex());
			GssapiContext context = new GssapiContext();
			context.SetMechanism(mechanism);
			
			this.LogMessage("Starting GSSAPI authentication for user "+user+" using "+mechanism+".");
				
			// Build server response.
			DataArgs response = PacketTypeHelper.CreateMessage(60);
			string oid;
			// The Kerberos context answers with the OID written here, any other mechanism with the
			// second one. Only Kerberos uses the configured service principal.
			if(context.IsKerberos())
			{
				oid = "1.2.840.113554.1.2.2";
			}
			else
			{
				oid = "1.3.6.1.4.1.311.2.2.10";
			}
			GssBuffer oidBuffer = new GssBuffer();
			oidBuffer.SetOid(oid);
			response.WriteString(oidBuffer.GetEncoded());
			
			string principal;
			if(context.IsKerberos())
			{
				principal = GetServicePrincipal();
			}
			else
			{
 				principal = "";
			}
			
			bool continueNeeded = true;
			// The first pass sends the mechanism reply. Later passes send the newest output token.
			// The final token, if not empty, is written once the context reports it is done.
			while(continueNeeded)
			{
				packet = SendAndWait(response, 61);
				byte[] inputToken = packet.ReadStringBytes();
				byte[] outputToken = null;
				this.LogMessage("Calling AcceptSecurityContext. Client token has "+inputToken.Length+" bytes.");
				continueNeeded = context.ProcessToken(principal, false, true, inputToken, out outputToken);
				if(outputToken != null && outputToken.Length > 0)
				{
					response = PacketTypeHelper.CreateMessage(61);
					response.WriteString(outputToken);
					if(!continueNeeded) WritePacket(response);
				}
			}
			
			// The client's MIC must cover the session id, byte 50, the user, the service and the
			// method name, built in that order. VerifyMic gets those bytes and the client's MIC.
			packet = WaitForMessage(66);
			DataArgs micData = new DataArgs();
			micData.WriteString(GetSessionId());
			micData.WriteByte(50);
			micData.WriteString(user, "UTF-8");
			micData.WriteString(service, "US-ASCII");
			micData.WriteString("gssapi-with-mic");
			
			this.LogMessage("Processing GSSAPI MIC packet.");
			
			context.VerifyMic(micData.ToArray(), packet.ReadStringBytes());
			
			// From here on the name comes from the GSSAPI context, not from the request, and this
			// name is what the handler gets.
			user = context.GetUserName();
			
			this.LogMessage("GSSAPI authentication for user "+user+" was successful.");
			// The native token handle is passed to the handler as a hex string. The finally block
			// releases it even if the handler throws.
			System.IntPtr token = context.GetTokenHandle();
			try
			{
				string handle = token.ToInt64().ToString("X");
				this.DelegateAuthentication(user, service, "gssapi-with-mic", handle, success, partial, methods);
			}
			finally
			{
				context.ReleaseTokenHandle(token);
			}
		}
		
		override protected internal bool CanOpenChannel()
		{
			// No channel may be opened while a key exchange is in progress.
			return base.CanOpenChannel() && !KexInProgress;
		}

		private void SendAuthFailure(string[] methods, bool partialSuccess)
		{
			DataArgs failure = PacketTypeHelper.CreateMessage(51);
			// methods[0] may have been replaced by the handler during the last check.
			failure.WriteString(methods[0]);
			failure.WriteBoolean(partialSuccess);
			WritePacket(failure);
		}

		private void CheckCredentials(string user, string service, string method, string credential,
			bool[] success, bool[] partial, string[] methods)
		{
			// The banner is cleared first so a banner left from an earlier check is never re-sent.
			// A banner set during this check is sent as UTF-8 with the tag "us-en" and then
			// cleared.
			authBanner = "";
			this.DelegateAuthentication(user, service, method, credential, success, partial, methods);
			if(authBanner.Length > 0)
			{
				DataArgs banner = PacketTypeHelper.CreateMessage(53);
				banner.WriteString(CertificateEncoding.ToUtf8Bytes(authBanner));
				banner.WriteString("us-en");
				authBanner = "";
				WritePacket(banner);
			}
		}

		override protected internal void OnWindowAdjust(SshChannel channel, int length)
		{
			// After the base class has enlarged the window, queued data is taken and written while
			// the channel is locked, so SendChannelData cannot queue more data in between.
			base.OnWindowAdjust(channel, length);
			byte[] data;
			lock(channel)
			{
				data = channel.TakeQueuedData();
				WriteChannelData(channel, data);
			}
		}

		override protected internal bool HandleMessage(DataArgs packet)
		{	
			// State 4 means key exchange is finished. Before that every message goes to the
			// key-exchange handler, which passes types it does not know to the base class.
			if(KexState == 4)
			{
				int messageType = PacketTypeHelper.GetMessageType(packet);
				switch(messageType)
				{
					case 5:
						HandleServiceRequest(packet);
						break;
					case 80:
						HandleGlobalRequest(packet);
						break;
					default:
						return base.HandleMessage(packet);
					
				}
				return true;
			}
			return HandleKeyExchangeMessage(packet);
		}

		private bool HandleKeyExchangeMessage(DataArgs packet)
		{
			
			// If we are currently a server then our first key exchange
			// packet has likely been dropped. Drop the client's first
			// key exchange attempt.
			if(KexState == 1 && base.FirstKexPacketFollows && PacketTypeHelper.GetMessageType(packet) != 2)
			{
				base.FirstKexPacketFollows = false;
				LogMessage("Drop the first key exchanging packet.");
				return true;
			}
			
			string message;
			if (KexUtil.IsGroupExchange(KexAlgorithm))
			{
				// Group exchange goes from state 1 to 2 on a size request (30 or 34) and from 2 to
				// 3 on message 32. A message in the wrong state throws 13003.
				switch (PacketTypeHelper.GetMessageType(packet))
				{
					case 30:
						if (KexState != 1)
						{
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST_OLD from client.";
							throw new ScpException(13003, message);
						}

						HandleGroupExchangeRequest(packet, true);
						KexState = 2;
						break;
					case 34:
						if (KexState != 1)
						{
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST from client.";
							throw new ScpException(13003, message);
						}
						
						HandleGroupExchangeRequest(packet, false);
						KexState = 2;
						break;
					case 32:
						if (KexState != 2)
						{
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_INIT from client.";
							throw new ScpException(13003, message);
						}
						
						HandleDhKeyExchange(packet);
						KexState = 3;
						break;
					default:
						return base.HandleMessage(packet);
				}
			}
			else
			{
				switch (PacketTypeHelper.GetMessageType(packet))
				{
					// Plain exchange has one step: message 30 in state 1 sends the reply and moves
					// to state 3.
					case 30:
						if (KexState != 1)
						{
							message = "Received unexpected message SSH_MSG_KEXDH_INIT from client.";
							throw new ScpException(13003, message);
						}
						LogMessage("Received Diffie-Hellman key exchange initialization request from client.");
						
						HandleDhKeyExchange(packet);
						KexState = 3;
						break;
					default:
						return base.HandleMessage(packet);
				}
			}
			return true;

		}
		
		// Received a global request. (I.E. tcpip-forward)
		protected internal void HandleGlobalRequest(DataArgs packet)
		{
			string requestName = packet.ReadString();
			bool wantReply = packet.ReadBoolean();
			if(requestName.Equals("tcpip-forward"))
			{
				string address = packet.ReadString();
				// The port is passed in an array so the server can change it, for example to fill
				// in a port it picked. The reply sends the value the server left there.
				int[] port = new int[]{packet.ReadUInt32()};
				bool[] accept = new bool[1];
				this.NotifyTcpipForward(address, port, accept);
			
				if(accept[0])
				{
					if(wantReply)
					{
						DataArgs reply = PacketTypeHelper.CreateMessage(81);
						reply.WriteUInt32(port[0]);
						WritePacket(reply);
					}
					// Only an accepted forward returns here. A refusal falls through to the
					// failure reply below.
					return;
				}
			}
			else if(requestName.Equals("cancel-tcpip-forward"))
			{
				string address = packet.ReadString();
				int port = packet.ReadUInt32();
				// Cancels are always reported as successful, with a reply that has no port.
				this.NotifyCancelForward(address, port);
				if(wantReply)
				{
					WritePacket(PacketTypeHelper.CreateMessage(81));
				}
				return;
			}
			// Unknown request names and refused forwards end here; a failure is sent only when the
			// client asked for a reply.
			if(wantReply)
			{
				WritePacket(PacketTypeHelper.CreateMessage(82));
			}
		}

		override protected internal void SendChannelData(SshChannel channel, byte[] buffer, int offset, int length)
		{
			int sent = 0;
			int chunk = 0;
			// When the remote window is empty or the channel reports HasQueuedData(), the rest of the data is
			// queued on the channel and the method returns without waiting.
			while(sent < length)
			{
				// Once data is queued, new data is queued behind it so it keeps its order.
				// OnWindowAdjust sends the queue when the window grows.
				if(channel.GetRemoteWindow() == 0 || channel.HasQueuedData())
				{
					lock (channel)
					{
						channel.QueueData(buffer, offset+sent, length-sent);
					}
					return;
				}
				lock (StateLock)
				{
					// Each chunk is at most the peer's max packet minus 48 and at most the window
					// left. Example: 100000 bytes with max packet 32768 and window 50000 send
					// 32720, then 17280, and queue the last 50000.
					chunk = Math.Min(length-sent, channel.GetRemoteMaxPacket()-48);
					chunk = (int)Math.Min(chunk, channel.GetRemoteWindow());
					DataArgs data = PacketTypeHelper.CreateMessage(94);
					data.WriteUInt32(channel.GetRemoteNumber());
					data.WriteString(buffer, offset+sent, chunk);
				
					WritePacket(data);
					channel.UseRemoteWindow(chunk);
				
					sent += chunk;
				}
			}
		}

		override public void NotifyDisconnected(int code, string description)
		{
			server.ReportDisconnected(ConnectionId, code, description);
		}
		override public void NotifyError(int code, string description)
		{
			if(server != null)
			{
				server.ReportError(ConnectionId, code, description);
			}
		}
		
		protected internal virtual void DelegateAuthentication(string user, string service, string method,
			string credential, bool[] success, bool[] partial, string[] methods)
		{
			// Every credential check ends here. The server fills success, partial and methods in
			// place; CheckCredentials and AuthenticateGssapi both call this.
			server.ReportUserAuthRequest(ConnectionId, user, service, method, credential, success, partial, methods);
		}

		override protected internal void OnChannelOpened(SshChannel channel)
		{
			server.AddChannel(ConnectionId, channel);
		}

		override protected internal void NotifyChannelClosed(SshChannel channel)
		{
			server.RemoveChannel(ConnectionId, channel);
		}
		override protected internal void NotifyChannelData(SshChannel channel, DataArgs packet)
		{
			server.ReportChannelData(ConnectionId, channel.GetId(), packet.ReadStringBytes());
		}

		override protected internal void HandleChannelRequest(SshChannel channel, string requestType, DataArgs packet, bool[] accept)
		{
			// The server gets the whole request packet as bytes and decides acceptance through
			// accept.
			server.ReportChannelRequest(ConnectionId, channel.GetId(), requestType, packet.ToArray(), accept);
		}

		override protected internal void NotifyChannelRequested(SshChannel channel, string name, DataArgs packet)
		{
			server.ReportChannelRequested(ConnectionId, channel.GetId(), name, packet.ToArray());
		}
		
		override protected internal void LogMessage(string message)
		{
			server.ReportLog(ConnectionId, message);
		}
		
		override protected internal void NotifyChannelEnd(SshChannel channel)
		{
			server.ReportChannelEof(ConnectionId, channel.GetId());
		}

		override protected internal void ValidateChannelOpen(string channelId, string channelType, byte[] extraData, bool[] accept)
		{
			// Passes the channel-specific bytes that follow the standard open fields; accept
			// decides between confirm and refusal in HandleChannelOpen.
			server.ReportChannelOpenRequest(ConnectionId, channelId, channelType, extraData, accept);
		}

		public virtual void NotifyTcpipForward(string address, int[] port, bool[] accept)
		{
			// The server may refuse through accept or change port[0] before HandleGlobalRequest
			// replies.
			server.ReportTcpipForward(ConnectionId, address, port, accept);
		}
		
		public virtual void NotifyCancelForward(string address, int port)
		{
			server.ReportCancelForward(ConnectionId, address, port);
		}
		
		// ICloneable
		
		/// <summary>
		/// Always throws: a connection cannot be cloned.
		/// </summary>
		public object Clone()
		{
			throw new ScpException(702, "Clone is not supported by SSHConnection.");
		}
	}
}

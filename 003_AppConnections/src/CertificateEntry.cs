using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace App.Connections {
	/// <summary>
	/// A certificate or key picked from a store or a file. Store types: 0 user store, 1 machine
	/// store, 2 PFX file, 6 PEM key file, 8 X.509 file, 9 X.509 data, 10 SSH public key data (wire
	/// blob or text), 13 SSH public key file, 14 PuTTY key file. The store is a store name, a file
	/// path or the data itself (types 9 and 10); the subject "*" or "" takes the first certificate
	/// (in a store or PFX the first one with a private key).
	/// Everything is read when the entry is made, so a bad file or password throws here.
	/// </summary>
	internal class CertificateEntry {
		private int storeType;
		private byte[] store;
		private string storePassword, subject, comment = "";
		private X509Certificate2 cert = null;
		private AsymmetricKeyParameter publicKey = null, privateKey = null;

		public CertificateEntry(string certFile) : this(8, certFile, "", "*") {}
		public CertificateEntry(byte[] certData) : this(9, certData, "", "*") {}
		public CertificateEntry(int storeType, string store, string password, string subject) : this(storeType, Encoding.UTF8.GetBytes(store ?? ""), password, subject) {}

		public CertificateEntry(int storeType, byte[] store, string password, string subject) {
			this.storeType = storeType;
			this.store = store ?? new byte[0];
			this.storePassword = password ?? "";
			this.subject = subject ?? "";
			switch(storeType) {
				case 0: case 1: case 2:
					// "*" takes the first certificate with a private key, else the first one.
					bool any = this.subject == "*" || this.subject == "";
					foreach(X509Certificate2 c in LoadStore(storeType, this.store, storePassword))
						if(any ? cert == null || (!cert.HasPrivateKey && c.HasPrivateKey) : cert == null && c.Subject == this.subject) cert = c;
					if(cert == null) throw new ScpException(271, "Certificate not found: \"" + this.subject + "\".");
					break;
				case 6: ReadPem(TextOf(this.store, "-----BEGIN"), storePassword); break;
				case 8: cert = ParseCertificate(File.ReadAllBytes(PathOf(this.store))); break;
				case 9: cert = ParseCertificate(this.store); break;
				case 10: publicKey = OpenSshPublicKeyUtilities.ParsePublicKey(ParseSshPublicKey(this.store, out comment)); break;
				case 13: publicKey = OpenSshPublicKeyUtilities.ParsePublicKey(ParseSshPublicKey(File.ReadAllBytes(PathOf(this.store)), out comment)); break;
				case 14: ReadPpk(TextOf(this.store, "PuTTY-User-Key-File-"), storePassword); break;
				default: throw new ScpException(272, "Unsupported certificate store type " + storeType + ".");
			}
			if(cert != null) publicKey = PublicKeyFactory.CreateKey(DotNetUtilities.GetSubjectPublicKeyInfoDer(cert));
		}

		public int GetStoreType() { return storeType; }
		public byte[] GetStore() { return store; }
		public string GetStorePassword() { return storePassword; }
		public string GetSubject() { return cert != null ? cert.Subject : comment; }
		public string GetIssuer() { return cert != null ? cert.Issuer : ""; }
		/// <summary>The certificate, or null for a bare key.</summary>
		internal X509Certificate2 GetCertificate() { return cert; }

		public string GetExpirationDate() {
			return cert != null ? cert.NotAfter.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) : "";
		}

		/// <summary>The public key PEM-encoded (SubjectPublicKeyInfo, "PUBLIC KEY"); "" without a key.</summary>
		public string GetKeyText() {
			PublicKey key = GetPublicKey();
			if(key == null) return "";
			return "-----BEGIN PUBLIC KEY-----\r\n" + Convert.ToBase64String(key.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END PUBLIC KEY-----";
		}

		/// <summary>The public key as one OpenSSH line, "ssh-rsa AAAA... comment".</summary>
		private string GetSshLine() {
			byte[] blob = GetSshPublicKey();
			string line = GetKeyType(blob) + " " + Convert.ToBase64String(blob);
			return comment.Length > 0 ? line + " " + comment : line;
		}

		/// <summary>
		/// As text: a certificate in PEM form, an SSH public key as its OpenSSH line, nothing for a
		/// bare private key.
		/// </summary>
		public byte[] GetEncoded() {
			if(cert != null)
				return Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----");
			if(storeType == 10 || storeType == 13) return Encoding.UTF8.GetBytes(GetSshLine());
			return new byte[0];
		}

		public PublicKey GetPublicKey() {
			if(publicKey == null) return null;
			return new PublicKey(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded());
		}

		internal bool HasPrivateKey() {
			return privateKey != null || (cert != null && cert.HasPrivateKey);
		}

		/// <summary>The SSH wire form of the public key (string name, then the key's numbers).</summary>
		internal byte[] GetSshPublicKey() {
			return publicKey == null ? null : OpenSshPublicKeyUtilities.EncodePublicKey(publicKey);
		}

		/// <summary>The key as a framework RSA, with the private part when the entry has one.</summary>
		internal RSA GetRsa() {
			if(privateKey == null && cert != null && cert.HasPrivateKey) return cert.GetRSAPrivateKey();
			RSA rsa = RSA.Create();
			if(privateKey is RsaPrivateCrtKeyParameters) rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)privateKey));
			else if(publicKey is RsaKeyParameters) rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)publicKey));
			else throw new ScpException(273, "The key is not an RSA key.");
			return rsa;
		}

		private static string PathOf(byte[] store) {
			return Encoding.UTF8.GetString(store);
		}

		/// <summary>A key file's text; the store may also hold the text itself (it has the marker).</summary>
		private static string TextOf(byte[] store, string marker) {
			string text = PathOf(store);
			return text.Contains(marker) ? text : File.ReadAllText(text);
		}

		/// <summary>The certificates of a user (0) or machine (1) store, or of a PFX file (2).</summary>
		internal static X509Certificate2Collection LoadStore(int storeType, byte[] store, string password) {
			if(storeType == 2) return LoadPfx(PathOf(store), password);
			X509Certificate2Collection certs = new X509Certificate2Collection();
			X509Store x509Store = new X509Store(PathOf(store), storeType == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
			x509Store.Open(OpenFlags.ReadOnly);
			try { certs.AddRange(x509Store.Certificates); }
			finally { x509Store.Close(); }
			return certs;
		}

		/// <summary>
		/// A PFX read with BouncyCastle (a wrong password throws), as Mono's framework reads neither
		/// the AES/PBKDF2 ciphers current openssl writes nor more than one certificate; each
		/// certificate with a key goes to the framework alone, written with the older ciphers.
		/// Certificates without a friendly name that belong to no key are not kept.
		/// </summary>
		private static X509Certificate2Collection LoadPfx(string path, string password) {
			Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
			using(FileStream file = File.OpenRead(path)) pfx.Load(file, password.ToCharArray());
			X509Certificate2Collection certs = new X509Certificate2Collection();
			foreach(string alias in pfx.Aliases) {
				if(!pfx.IsKeyEntry(alias)) {
					certs.Add(new X509Certificate2(pfx.GetCertificate(alias).Certificate.GetEncoded()));
					continue;
				}
				Pkcs12Store one = new Pkcs12StoreBuilder().Build();
				one.SetKeyEntry(alias, pfx.GetKey(alias), new X509CertificateEntry[] { pfx.GetCertificate(alias) });
				MemoryStream older = new MemoryStream();
				one.Save(older, password.ToCharArray(), new SecureRandom());
				certs.Add(new X509Certificate2(older.ToArray(), password, X509KeyStorageFlags.Exportable));
			}
			return certs;
		}

		/// <summary>An X.509 certificate from DER, base64 or PEM.</summary>
		internal static X509Certificate2 ParseCertificate(byte[] data) {
			string text = Encoding.ASCII.GetString(data).Trim();
			int begin = text.IndexOf("-----BEGIN CERTIFICATE-----");
			if(begin >= 0) {
				int end = text.IndexOf("-----END CERTIFICATE-----", begin);
				if(end < 0) throw new ScpException(274, "Unterminated PEM certificate.");
				data = Convert.FromBase64String(text.Substring(begin + 27, end - begin - 27));
			}
			else if(data.Length > 0 && data[0] != 0x30) {
				try { data = Convert.FromBase64String(text); }
				catch(FormatException) { throw new ScpException(274, "Not an X.509 certificate."); }
			}
			return new X509Certificate2(data);
		}

		/// <summary>
		/// The key blob of an SSH public key: a wire blob as it is, an OpenSSH line ("ssh-rsa AAAA...
		/// comment", options before it allowed) or an RFC 4716 "---- BEGIN SSH2 PUBLIC KEY ----" block.
		/// </summary>
		internal static byte[] ParseSshPublicKey(byte[] data, out string comment) {
			comment = "";
			if(data.Length > 4 && data[0] == 0) return data;
			string text = Encoding.UTF8.GetString(data).Trim();
			byte[] blob = null;
			if(text.StartsWith("---- BEGIN SSH2 PUBLIC KEY ----")) {
				StringBuilder b64 = new StringBuilder();
				bool header = false;
				foreach(string raw in text.Split('\n')) {
					string line = raw.Trim();
					if(line.StartsWith("----")) continue;
					if(header || line.IndexOf(':') > 0) {
						if(line.StartsWith("Comment:")) comment = line.Substring(8).Trim().Trim('"');
						header = line.EndsWith("\\");
						continue;
					}
					b64.Append(line);
				}
				blob = Convert.FromBase64String(b64.ToString());
			}
			else {
				string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				for(int i = 0; i + 1 < parts.Length && blob == null; i++) {
					if(!parts[i].StartsWith("ssh-") && !parts[i].StartsWith("ecdsa-")) continue;
					blob = Convert.FromBase64String(parts[i + 1]);
					if(GetKeyType(blob) != parts[i]) throw new ScpException(275, "SSH public key type does not match its data.");
					comment = string.Join(" ", parts, i + 2, parts.Length - i - 2);
				}
			}
			if(blob == null) throw new ScpException(275, "No SSH public key found.");
			return blob;
		}

		private class PemPassword : IPasswordFinder {
			private string password;
			public PemPassword(string password) { this.password = password; }
			public char[] GetPassword() { return password.ToCharArray(); }
		}

		/// <summary>
		/// A PEM file: a private key (PKCS#1, PKCS#8, encrypted with the password, or OpenSSH), a
		/// public key, and/or a certificate.
		/// </summary>
		private void ReadPem(string text, string password) {
			if(text.Contains("-----BEGIN OPENSSH PRIVATE KEY-----")) {
				Org.BouncyCastle.Utilities.IO.Pem.PemObject pemObject = new Org.BouncyCastle.Utilities.IO.Pem.PemReader(new StringReader(text)).ReadPemObject();
				privateKey = OpenSshPrivateKeyUtilities.ParsePrivateKeyBlob(pemObject.Content);
			}
			else {
				PemReader reader = new PemReader(new StringReader(text), new PemPassword(password));
				object pemObject;
				while((pemObject = reader.ReadObject()) != null) {
					if(pemObject is AsymmetricCipherKeyPair) { privateKey = ((AsymmetricCipherKeyPair)pemObject).Private; publicKey = ((AsymmetricCipherKeyPair)pemObject).Public; }
					else if(pemObject is AsymmetricKeyParameter && ((AsymmetricKeyParameter)pemObject).IsPrivate) privateKey = (AsymmetricKeyParameter)pemObject;
					else if(pemObject is AsymmetricKeyParameter) publicKey = (AsymmetricKeyParameter)pemObject;
					else if(pemObject is Org.BouncyCastle.X509.X509Certificate && cert == null) cert = new X509Certificate2(((Org.BouncyCastle.X509.X509Certificate)pemObject).GetEncoded());
				}
			}
			if(publicKey == null && privateKey is RsaPrivateCrtKeyParameters)
				publicKey = new RsaKeyParameters(false, ((RsaPrivateCrtKeyParameters)privateKey).Modulus, ((RsaPrivateCrtKeyParameters)privateKey).PublicExponent);
			else if(publicKey == null && privateKey is Ed25519PrivateKeyParameters)
				publicKey = ((Ed25519PrivateKeyParameters)privateKey).GeneratePublicKey();
			if(publicKey == null && cert == null) throw new ScpException(276, "No key or certificate found in the PEM file.");
		}

		/// <summary>
		/// A PuTTY key file, versions 2 and 3, plain or aes256-cbc encrypted, RSA keys. The MAC is
		/// checked, so a wrong password is told apart from a damaged file.
		/// </summary>
		private void ReadPpk(string text, string password) {
			Dictionary<string, string> fields = new Dictionary<string, string>();
			string[] lines = text.Replace("\r", "").Split('\n');
			int version = 0;
			string algorithm = null;
			for(int i = 0; i < lines.Length; i++) {
				int colon = lines[i].IndexOf(": ");
				if(colon < 0) continue;
				string name = lines[i].Substring(0, colon), value = lines[i].Substring(colon + 2).Trim();
				if(name.StartsWith("PuTTY-User-Key-File-")) { version = int.Parse(name.Substring(20)); algorithm = value; continue; }
				if(name.EndsWith("-Lines")) {
					int count = int.Parse(value);
					value = string.Join("", lines, i + 1, count);
					i += count;
				}
				fields[name] = value;
			}
			if((version != 2 && version != 3) || !fields.ContainsKey("Public-Lines") || !fields.ContainsKey("Private-Lines") || !fields.ContainsKey("Private-MAC"))
				throw new ScpException(277, "Not a PuTTY key file (versions 2 and 3 are read).");
			string encryption = fields.ContainsKey("Encryption") ? fields["Encryption"] : "none";
			comment = fields.ContainsKey("Comment") ? fields["Comment"] : "";
			byte[] pub = Convert.FromBase64String(fields["Public-Lines"]), priv = Convert.FromBase64String(fields["Private-Lines"]);
			byte[] pass = Encoding.UTF8.GetBytes(password), macKey;
			HMAC mac;
			if(encryption != "none" && encryption != "aes256-cbc") throw new ScpException(277, "Unsupported PuTTY key encryption \"" + encryption + "\".");
			byte[] key = new byte[32], iv = new byte[16];
			if(version == 2) {
				using(SHA1 sha = SHA1.Create()) {
					Array.Copy(sha.ComputeHash(Concat(new byte[4], pass)), key, 20);
					Array.Copy(sha.ComputeHash(Concat(new byte[] { 0, 0, 0, 1 }, pass)), 0, key, 20, 12);
					macKey = sha.ComputeHash(Concat(Encoding.ASCII.GetBytes("putty-private-key-file-mac-key"), encryption == "none" ? new byte[0] : pass));
				}
				mac = new HMACSHA1(macKey);
			}
			else {
				macKey = new byte[0];
				if(encryption != "none") {
					string kdf = fields["Key-Derivation"];
					Argon2Parameters parameters = new Argon2Parameters.Builder(kdf == "Argon2id" ? Argon2Parameters.Argon2id : kdf == "Argon2i" ? Argon2Parameters.Argon2i : Argon2Parameters.Argon2d)
						.WithVersion(Argon2Parameters.Version13).WithMemoryAsKB(int.Parse(fields["Argon2-Memory"])).WithIterations(int.Parse(fields["Argon2-Passes"]))
						.WithParallelism(int.Parse(fields["Argon2-Parallelism"])).WithSalt(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(fields["Argon2-Salt"])).Build();
					Argon2BytesGenerator argon = new Argon2BytesGenerator();
					argon.Init(parameters);
					byte[] derived = new byte[80];
					argon.GenerateBytes(pass, derived);
					Array.Copy(derived, key, 32);
					Array.Copy(derived, 32, iv, 0, 16);
					macKey = new byte[32];
					Array.Copy(derived, 48, macKey, 0, 32);
				}
				mac = new HMACSHA256(macKey);
			}
			if(encryption != "none") {
				if(priv.Length % 16 != 0) throw new ScpException(277, "Damaged PuTTY key file.");
				using(Aes aes = Aes.Create()) {
					aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None; aes.Key = key; aes.IV = iv;
					using(ICryptoTransform decryptor = aes.CreateDecryptor()) priv = decryptor.TransformFinalBlock(priv, 0, priv.Length);
				}
			}
			DataArgs macData = new DataArgs();
			macData.WriteString(algorithm, "ASCII");
			macData.WriteString(encryption, "ASCII");
			macData.WriteString(comment);
			macData.WriteString(pub);
			macData.WriteString(priv);
			string computed = BitConverter.ToString(mac.ComputeHash(macData.ToArray())).Replace("-", "");
			mac.Dispose();
			if(!string.Equals(computed, fields["Private-MAC"], StringComparison.OrdinalIgnoreCase))
				throw new ScpException(278, encryption == "none" ? "The PuTTY key file is damaged (MAC mismatch)." : "Wrong password for the PuTTY key file.");
			publicKey = OpenSshPublicKeyUtilities.ParsePublicKey(pub);
			RsaKeyParameters rsa = publicKey as RsaKeyParameters;
			if(rsa == null) throw new ScpException(277, "Unsupported PuTTY key type \"" + algorithm + "\" (RSA keys are read).");
			byte[][] numbers = ReadSshStrings(priv, 4);
			BigInteger d = new BigInteger(1, numbers[0]), p = new BigInteger(1, numbers[1]), q = new BigInteger(1, numbers[2]), iqmp = new BigInteger(1, numbers[3]);
			privateKey = new RsaPrivateCrtKeyParameters(rsa.Modulus, rsa.Exponent, d, p, q, d.Mod(p.Subtract(BigInteger.One)), d.Mod(q.Subtract(BigInteger.One)), iqmp);
		}

		private static byte[] Concat(params byte[][] parts) {
			MemoryStream buffer = new MemoryStream();
			foreach(byte[] part in parts) buffer.Write(part, 0, part.Length);
			return buffer.ToArray();
		}

		/// <summary>The first count SSH strings of key data.</summary>
		private static byte[][] ReadSshStrings(byte[] data, int count) {
			DataArgs reader = new DataArgs(data);
			byte[][] values = new byte[count][];
			try { for(int i = 0; i < count; i++) values[i] = reader.ReadStringBytes(); }
			catch(ScpException) { throw new ScpException(279, "Truncated key data."); }
			return values;
		}

		/// <summary>The key type name an SSH key blob starts with.</summary>
		private static string GetKeyType(byte[] blob) {
			return Encoding.ASCII.GetString(ReadSshStrings(blob, 1)[0]);
		}
	}
}

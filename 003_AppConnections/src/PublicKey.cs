using System;

namespace App.Connections {
	/// <summary>
	/// A public key by its DER SubjectPublicKeyInfo, so keys taken from an SSH blob, a key file or
	/// a certificate compare equal when they are the same key.
	/// </summary>
	internal sealed class PublicKey {
		private byte[] encoded;

		internal PublicKey(byte[] subjectPublicKeyInfo) {
			encoded = subjectPublicKeyInfo;
		}

		internal byte[] GetEncoded() {
			return encoded;
		}

		public override bool Equals(object obj) {
			PublicKey other = obj as PublicKey;
			return other != null && CertificateEncoding.BytesEqual(encoded, other.encoded);
		}

		public override int GetHashCode() {
			int hash = encoded.Length;
			foreach(byte b in encoded) hash = hash * 31 + b;
			return hash;
		}
	}
}

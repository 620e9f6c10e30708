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
			return other != null && CertificateEncoding.m(encoded, other.encoded);
		}

		public override int GetHashCode() {
			int h = encoded.Length;
			foreach(byte b in encoded) h = h * 31 + b;
			return h;
		}
	}
}

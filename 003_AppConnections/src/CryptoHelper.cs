using System;
using System.Security.Cryptography;

namespace App.Connections {
  /// <summary>Hashes, random bytes, RSA signatures and the aes-ctr / hmac transforms of the transport.</summary>
  internal static class CryptoHelper {
    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

    /// <summary>A new hash algorithm by name (SHA1, SHA256, SHA512, MD5).</summary>
    internal static HashAlgorithm CreateHash(string name) {
      switch (name.ToUpperInvariant().Replace("-", "")) {
        case "SHA1": return SHA1.Create();
        case "SHA256": return SHA256.Create();
        case "SHA512": return SHA512.Create();
        case "MD5": return MD5.Create();
      }
      throw new CryptographicException("Unknown hash algorithm " + name + ".");
    }

    /// <summary>Verifies a PKCS#1 v1.5 RSA signature of data with the named hash.</summary>
    internal static bool VerifyRsaSignature(RSAParameters key, byte[] signature, byte[] data, string hash) {
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.ImportParameters(new RSAParameters { Exponent = key.Exponent, Modulus = key.Modulus });
        byte[] digest = CreateHash(hash).ComputeHash(data);
        return rsa.VerifyHash(digest, CryptoConfig.MapNameToOID(hash.ToUpperInvariant()), signature);
      }
    }

    /// <summary>Signs data (PKCS#1 v1.5) with the private key and the named hash.</summary>
    internal static byte[] SignRsa(RSAParameters key, byte[] data, string hash) {
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.ImportParameters(key);
        return rsa.SignHash(CreateHash(hash).ComputeHash(data), CryptoConfig.MapNameToOID(hash.ToUpperInvariant()));
      }
    }

    /// <summary>The hash an SSH RSA signature algorithm name uses.</summary>
    internal static string GetSignatureHashName(string algorithm) {
      return algorithm == "rsa-sha2-512" ? "SHA512" : algorithm == "rsa-sha2-256" ? "SHA256" : "SHA1";
    }

    /// <summary>count cryptographically random bytes.</summary>
    internal static byte[] GetRandomBytes(int count) {
      byte[] bytes = new byte[count];
      Rng.GetBytes(bytes);
      return bytes;
    }

    /// <summary>Key length in bytes of a cipher or MAC name.</summary>
    internal static int GetKeyLength(string name) {
      switch (name) {
        case "aes128-ctr": return 16;
        case "aes192-ctr": return 24;
        case "aes256-ctr": return 32;
        case "hmac-sha1": return 20;
        case "hmac-sha2-256": return 32;
        case "hmac-sha2-512": return 64;
      }
      return 0;
    }

    internal static HMAC CreateMac(string name, byte[] key) {
      if (name == "hmac-sha1") return new HMACSHA1(Fit(key, 20));
      if (name == "hmac-sha2-256") return new HMACSHA256(Fit(key, 32));
      if (name == "hmac-sha2-512") return new HMACSHA512(Fit(key, 64));
      return null;
    }

    internal static byte[] Fit(byte[] key, int length) {
      byte[] fitted = new byte[length];
      Buffer.BlockCopy(key, 0, fitted, 0, Math.Min(length, key.Length));
      return fitted;
    }

    /// <summary>AES in counter mode (RFC 4344): the counter block is encrypted and XORed into the data.</summary>
    internal sealed class Ctr {
      private readonly ICryptoTransform ecb;
      private readonly byte[] counter, keystream = new byte[16];
      private int used = 16;

      internal Ctr(string name, byte[] key, byte[] iv) {
        Aes aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        ecb = aes.CreateEncryptor(Fit(key, GetKeyLength(name)), null);
        counter = Fit(iv, 16);
      }

      internal void Transform(byte[] data, int offset, int length) {
        for (int i = 0; i < length; i++) {
          if (used == 16) {
            ecb.TransformBlock(counter, 0, 16, keystream, 0);
            for (int j = 15; j >= 0 && ++counter[j] == 0; j--) {}
            used = 0;
          }
          data[offset + i] ^= keystream[used++];
        }
      }
    }
  }
}

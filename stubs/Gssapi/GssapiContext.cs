// Stand-in for the Windows security package (SSPI) Kerberos/NTLM context that GSS-API sign-in
// ("gssapi-with-mic") runs on. Neither the package nor a Kerberos server is available here, so
// SessionState.GssapiAvailable is false and no sign-in reaches these classes; the calls that need the package
// report that it is missing.
using System;
using System.Collections.Generic;

namespace App.Connections {
  internal class GssapiContext {
    private static bool cacheCredentials;
    private static int cacheExpiration = 600;
    private string mechanism = "";
    private string user = "";

    internal static bool GetCacheCredentials() { return cacheCredentials; }
    internal static void SetCacheCredentials(bool on) { cacheCredentials = on; }
    internal static int GetCacheExpiration() { return cacheExpiration; }
    internal static void SetCacheExpiration(int seconds) { cacheExpiration = seconds; }
    /// <summary>Releases cached credentials; none are ever cached without the package.</summary>
    internal static void ReleaseCachedCredentials() {}

    /// <summary>Selects the mechanism (dotted OID).</summary>
    internal void SetMechanism(string oid) { mechanism = oid ?? ""; }
    /// <summary>True for the Kerberos 5 mechanism.</summary>
    internal bool IsKerberos() { return mechanism == "1.2.840.113554.1.2.2"; }
    internal string GetUserName() { return user; }
    internal string GetDefaultRealm(string host) { throw Missing(); }
    internal void SetCredentials(string name, string domain, string password) { user = name; }
    internal void AcquireCredentials(string target, bool server) {}
    internal bool ProcessToken(string target, bool delegateCredentials, bool server, byte[] input, out byte[] output) { output = null; throw Missing(); }
    internal byte[] GetMic(byte[] data) { throw Missing(); }
    internal void VerifyMic(byte[] data, byte[] mic) { throw Missing(); }
    internal IntPtr GetTokenHandle() { return IntPtr.Zero; }
    internal void ReleaseTokenHandle(IntPtr token) {}
    internal void Close() { user = ""; }

    private static ScpException Missing() { return new ScpException(1032, "GSS-API sign-in needs a Kerberos security package, which is not available."); }
  }

  /// <summary>An OID as a GSS-API buffer (DER: tag 6, length, arcs).</summary>
  internal class GssBuffer {
    private byte[] der = new byte[0];

    internal void SetOid(string oid) {
      string[] parts = oid.Split('.');
      List<byte> body = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
      for (int i = 2; i < parts.Length; i++) {
        long arc = long.Parse(parts[i]);
        List<byte> bytes = new List<byte> { (byte)(arc & 0x7f) };
        while ((arc >>= 7) > 0) bytes.Insert(0, (byte)(0x80 | (arc & 0x7f)));
        body.AddRange(bytes);
      }
      body.Insert(0, (byte)body.Count);
      body.Insert(0, 6);
      der = body.ToArray();
    }

    internal byte[] GetEncoded() { return der; }
  }
}

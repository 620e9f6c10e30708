// Stand-in for the Windows security package (SSPI) Kerberos/NTLM context that GSS-API sign-in
// ("gssapi-with-mic") runs on. Neither the package nor a Kerberos server is available here, so
// SessionState.c is false and no sign-in reaches these classes; the calls that need the package
// report that it is missing.
using System;
using System.Collections.Generic;

namespace App.Connections {
  internal class GssapiContext {
    private static bool cacheCredentials;
    private static int cacheExpiration = 600;
    private string mechanism = "";
    private string user = "";

    internal static bool f() { return cacheCredentials; }
    internal static void j(bool on) { cacheCredentials = on; }
    internal static int A() { return cacheExpiration; }
    internal static void U(int seconds) { cacheExpiration = seconds; }
    /// <summary>Releases cached credentials; none are ever cached without the package.</summary>
    internal static void L() {}

    /// <summary>Selects the mechanism (dotted OID).</summary>
    internal void c(string oid) { mechanism = oid ?? ""; }
    /// <summary>True for the Kerberos 5 mechanism.</summary>
    internal bool c() { return mechanism == "1.2.840.113554.1.2.2"; }
    internal string j() { return user; }
    internal string d(string host) { throw Missing(); }
    internal void R(string name, string domain, string password) { user = name; }
    internal void k(string target, bool server) {}
    internal bool l(string target, bool delegate_, bool server, byte[] input, out byte[] output) { output = null; throw Missing(); }
    internal byte[] Y(byte[] data) { throw Missing(); }
    internal void b(byte[] data, byte[] mic) { throw Missing(); }
    internal IntPtr I() { return IntPtr.Zero; }
    internal void O(IntPtr token) {}
    internal void E() { user = ""; }

    private static ScpException Missing() { return new ScpException(1032, "GSS-API sign-in needs a Kerberos security package, which is not available."); }
  }

  /// <summary>An OID as a GSS-API buffer (DER: tag 6, length, arcs).</summary>
  internal class GssBuffer {
    private byte[] der = new byte[0];

    internal void d(string oid) {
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

    internal byte[] Oj() { return der; }
  }
}

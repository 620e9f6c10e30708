using System.Text;

namespace App.Connections {
  internal partial class PacketTypeHelper {
    /// <summary>Reports the failure of a single request (for example an SFTP operation on the
    /// server's local root) as a status line; the connection stays up.</summary>
    protected internal void LogError(int code, string description) {
      LogMessage("Error " + code + ": " + description);
    }

    /// <summary>Tells a client that offered "ext-info-c" in its key exchange init which signature
    /// algorithms the server accepts for public keys (RFC 8308); without it OpenSSH's client finds
    /// no RSA algorithm both sides take.</summary>
    protected internal void SendExtensionInfo() {
      if (ClientKexInit == null || Encoding.ASCII.GetString(ClientKexInit).IndexOf("ext-info-c") < 0) return;
      DataArgs info = CreateMessage(7);
      info.WriteUInt32(1);
      info.WriteString("server-sig-algs");
      info.WriteString("rsa-sha2-256,rsa-sha2-512,ssh-rsa");
      WritePacket(info);
    }
  }
}

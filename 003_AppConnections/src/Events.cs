/*
 * Callback interfaces through which the SSH client reports connection, channel, authentication and
 * remote command events. One-element array parameters such as bool[] accept and bool[] success let
 * a handler pass an answer back to the caller, the same pattern the transport uses when it fills
 * accept arrays before replying to the peer.
 */
namespace App.Connections {
  /// <summary>Receives the connection events of an SSH client.</summary>
  internal interface IConnectionEvents {
    void FireConnected(int statusCode, string description);
    void FireConnectionStatus(string connectionEvent, int statusCode, string description);
    void FireDisconnected(int statusCode, string description);
    void FireError(int errorCode, string description);
    void FireSSHChannelOpened(string channelId);
    void FireSSHChannelClosed(string channelId);
    void FireSSHChannelEOF(string channelId);
    void FireSSHChannelData(string channelId, byte[] data);
    void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success);
    void FireSSHChannelRequested(string channelId, string requestType, byte[] packet);
    void FireSSHChannelOpenRequest(string channelType, string remoteChannel, byte[] info, bool[] accept);
  }

  /// <summary>Receives the authentication events of an SSH client.</summary>
  internal interface IAuthEvents {
    void FireSSHCustomAuth(string[] packet);
    void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, bool[] accept);
    void FireSSHStatus(string message);
    void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse);
  }

  /// <summary>Receives the events of a remote command.</summary>
  internal interface CommandEvents {
    void FireConnected(int statusCode, string description);
    void FireDisconnected(int statusCode, string description);
    void FireError(int errorCode, string description);
    void FireStderr(byte[] data);
    void FireStdout(byte[] data);
  }
}

using System;
using System.Net.Sockets;

#pragma warning disable 1591

namespace App.Connections {
	/// <summary>
    /// One accepted socket of a ConnectionHost: what it reports goes to the host under its connection id.
	/// </summary>
	internal sealed class ClientConnection : ChannelBase, ICloneable {

		private ConnectionHost host = null;
		protected internal string ConnectionId = null;

		/// <summary>
		/// The base receives null as its first argument; the owning host is kept in host
		/// instead, and every override passes ConnectionId so the host can tell connections apart.
		/// </summary>
		internal ClientConnection(ConnectionHost parent, Socket socket, object timeoutmanager, string connectionId) : base(null, socket, timeoutmanager) {
			host = parent;
			ConnectionId = connectionId;
        }

		public void Forward(TransferStream source) {
            this.SendStream(source);
		}

		public string GetConnectionId() {
			return ConnectionId;
		}

		public string GetPeerName() {
			return GetRemoteAddress();
		}

		public override void FireDisconnected(int code, string text) {
			host.ReportDisconnected(ConnectionId, code, text);
		}

		public override void Disconnect() {
			host.CloseConnection((object)ConnectionId);
		}

		public override void FireDataIn(byte[] data, bool eol) {
			host.ReportDataIn(ConnectionId, data, eol);
		}

		public override void FireError(int code, string text) {
			host.ReportError(ConnectionId, code, text);
		}

		public override void FireConnected(int code, string text) {
			host.ReportConnected(ConnectionId, code, text);
		}

		/// <summary>
		/// Always throws, so code that clones connections through ICloneable fails with error 702
		/// rather than getting a second object sharing this socket and connection id.
		/// </summary>
		public object Clone() {
			throw new ScpException(702, "Clone is not supported by Connection.");
		}

	}

}

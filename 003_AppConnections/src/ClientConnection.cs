using System;
using System.Net.Sockets;

#pragma warning disable 1591

namespace App.Connections {
	/// <summary>
    /// The Sshserver Connection class.
	/// </summary>
	internal sealed class ClientConnection : ChannelBase, ICloneable {

		private ConnectionHost host = null;
		protected internal string connectionId = null;

		/// <summary>
		/// The base receives null as its first argument; the owning host is kept in _parent
		/// instead, and every override passes connectionId so the host can tell connections apart.
		/// </summary>
		internal ClientConnection(ConnectionHost parent, Socket socket, object timeoutmanager, string connectionID) : base(null, socket, timeoutmanager) {
			host = parent;
			connectionId = connectionID;
        }

		public void Forward(TransferStream source) {
            this.SendStream(source);
		}

		public string GetConnectionId() {
			return connectionId;
		}

		public string GetLabel() {
			return GetRemoteAddress();
		}

		public override void FireDisconnected(int code, string text) {
			host.ReportDisconnected(connectionId, code, text);
		}

		public override void Disconnect() {
			host.CloseConnection((object)connectionId);
		}

		public override void FireDataIn(byte[] data, bool eol) {
			host.ReportDataIn(connectionId, data, eol);
		}

		public override void FireError(int code, string text) {
			host.ReportError(connectionId, code, text);
		}

		public override void FireConnected(int code, string text) {
			host.ReportConnected(connectionId, code, text);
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

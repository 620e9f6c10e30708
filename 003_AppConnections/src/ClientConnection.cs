using System;
using System.Net.Sockets;

#pragma warning disable 1591

namespace App.Connections {
	/// <summary>
    /// The Sshserver Connection class.
	/// </summary>
	internal sealed class ClientConnection : ChannelBase, ICloneable {

		private ConnectionHost _parent = null;
		protected internal string connectionId = null;

		/// <summary>
		/// The base receives null as its first argument; the owning host is kept in _parent
		/// instead, and every override passes connectionId so the host can tell connections apart.
		/// </summary>
		internal ClientConnection(ConnectionHost parent, Socket socket, object timeoutmanager, string connectionID) : base(null, socket, timeoutmanager) {
			_parent = parent;
			connectionId = connectionID;
        }

		public void Forward(TransferStream config) {
            this.x(config);
		}

		public string GetConnectionId() {
			return connectionId;
		}

		public string GetLabel() {
			return gy();
		}

		public override void SendError(int direction, string value) {
			_parent.G((object)connectionId, direction, value);
		}

		public override void Disconnect() {
			_parent.d((object)connectionId);
		}

		public override void SendData(byte[] buffer, bool higher) {
			_parent.r(connectionId, buffer, higher);
		}

		public override void SendText(int direction, string value) {
			_parent.s(connectionId, direction, value);
		}

		public override void SendMessage(int direction, string value) {
			_parent.l(connectionId, direction, value);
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

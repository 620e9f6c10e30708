using System;
using System.Security.Cryptography.X509Certificates;

namespace App.Connections {
	/// <summary>
	/// Lists certificate stores and certificates for the selector dialog through ICertificateEvents.
	/// The store is chosen by type (see CertificateEntry), name or path bytes, and password. A failure
	/// while listing certificates goes to FireError and is then thrown as an ScpException.
	/// </summary>
	internal class CertificateBackend {
		private ICertificateEvents events;
		private object owner;
		private int storeType = 0;
		private byte[] store = new byte[0];
		private string storePassword = "";
		private CertificateEntry certificate = null;

		public CertificateBackend(object eventTarget, object owner) {
			events = eventTarget as ICertificateEvents;
			this.owner = owner;
		}

		public void SetStoreType(int value) { storeType = value; }
		public int GetStoreType() { return storeType; }
		public void SetStore(byte[] value) { store = value ?? new byte[0]; }
		public byte[] GetStore() { return store; }
		public void SetStorePassword(string value) { storePassword = value ?? ""; }
		public string GetStorePassword() { return storePassword; }
		public void SetCertificate(CertificateEntry value) { certificate = value; }

		public void ListUserStores() { ListStores(StoreLocation.CurrentUser); }
		public void ListMachineStores() { ListStores(StoreLocation.LocalMachine); }

		/// <summary>One FireStoreList per system store name of the location.</summary>
		private void ListStores(StoreLocation location) {
			foreach(StoreName name in Enum.GetValues(typeof(StoreName)))
				if(events != null) events.FireStoreList(new X509Store(name, location).Name);
		}

		/// <summary>One FireCertList per certificate of the current store.</summary>
		public void ListCertificates() {
			try {
				if(storeType <= 2) {
					foreach(X509Certificate2 c in CertificateEntry.LoadStore(storeType, store, storePassword))
						if(events != null) events.FireCertList(c.RawData, c.Subject, c.Issuer, c.SerialNumber, c.HasPrivateKey);
					return;
				}
				// A key or certificate file holds at most one certificate.
				CertificateEntry entry = new CertificateEntry(storeType, store, storePassword, "*");
				X509Certificate2 cert = entry.GetCertificate();
				if(cert != null && cert.Issuer.Length > 0 && events != null)
					events.FireCertList(cert.RawData, cert.Subject, cert.Issuer, cert.SerialNumber, entry.HasPrivateKey());
			}
			catch(Exception e) {
				if(events != null) events.FireError(280, e.Message);
				if(e is ScpException) throw;
				throw new ScpException(e, 280, e.Message);
			}
		}
	}
}

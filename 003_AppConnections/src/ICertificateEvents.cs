namespace App.Connections {
	/// <summary>
	/// Callbacks of CertificateBackend: one FireStoreList per store name, one FireCertList per
	/// certificate, FireError for a failure of ListCertificates before it is thrown.
	/// </summary>
	internal interface ICertificateEvents {
		void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo);
		void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey);
		void FireKeyList(string keyContainer, int keyType, string algId, int keyLen);
		void FireError(int errorCode, string description);
		void FireStoreList(string certStore);
	}
}

using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace DORLEMEXSupport.Support
{
    public static class Common
    {
        public static Utilities u;
    }

    public class Utilities
    {
        // A certificate policy that accepts every server certificate.
        public class CertAllPolicy : ICertificatePolicy
        {
            public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem) => true;
        }

        // Posts form data to http(s)://host:port/path and returns the response body.
        public string MS_HTTPPost(string host, string postData, string path, short port, bool ssl)
        {
            return CalDav.send("POST", (ssl ? "https://" : "http://") + host + ":" + (ushort)port + path, null, null, postData, null, "application/x-www-form-urlencoded");
        }
    }
}

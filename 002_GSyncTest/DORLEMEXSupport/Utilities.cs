using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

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
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create((ssl ? "https://" : "http://") + host + ":" + (ushort)port + path);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(postData);
            using (Stream s = req.GetRequestStream())
                s.Write(body, 0, body.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}

using System;
using System.Net;
using System.Net.Security;

namespace ObriTo
{
    /// <summary>
    /// Checks the TLS certificate of a server before the program talks to it: the chain must be
    /// trusted, unexpired and issued for the server's host name.
    /// </summary>
    public class CertificationValidation
    {
        private const int ConnectTimeout = 12000;

        /// <summary>
        /// Checks the certificate of the URL's server (wss or https) and returns false when it
        /// does not pass. When the server cannot be reached at all, the certificate cannot be
        /// judged and true is returned: the caller's own connect attempt then fails and retries.
        /// </summary>
        public bool ValidateCert(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                RPCSuiteLog.WriteLogFile("ValidateCert: invalid url");
                return false;
            }
            try
            {
                return IsCertificateValid(uri);
            }
            catch (WebException ex)
            {
                RPCSuiteLog.WriteLogFile("ValidateCert: server not reachable [" + uri.Host + "] " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// The check itself: a TLS handshake of its own with the server of the URL, through this
        /// computer's proxy. Throws a WebException when the server cannot be reached.
        /// </summary>
        public static bool IsCertificateValid(Uri uri)
        {
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme != "wss" && scheme != "https")
            {
                // No TLS on this URL, so there is no certificate to check.
                return true;
            }
            SslPolicyErrors errors = SslPolicyErrors.None;
            bool checkedCertificate = false;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + uri.Authority + "/");
            request.Method = "HEAD";
            request.Timeout = ConnectTimeout;
            // A connection of its own, so the certificate is checked in a new handshake.
            request.ConnectionGroupName = Guid.NewGuid().ToString();
            request.KeepAlive = false;
            new ServerCommunicator().CheckProxy(ref request);
            request.ServerCertificateValidationCallback = (sender, certificate, chain, policyErrors) =>
            {
                errors = policyErrors;
                checkedCertificate = true;
                return policyErrors == SslPolicyErrors.None;
            };
            try
            {
                using (request.GetResponse())
                {
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.TrustFailure)
                {
                    RPCSuiteLog.WriteLogFile("Certificate of [" + uri.Host + "] refused [" + errors + "]");
                    return false;
                }
                // Any HTTP answer means the TLS handshake, and so the certificate, was accepted.
                if (ex.Response == null && !checkedCertificate)
                {
                    throw;
                }
            }
            return checkedCertificate && errors == SslPolicyErrors.None;
        }
    }
}

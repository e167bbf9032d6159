using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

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
        /// Opens a TLS connection to the host and port of the URL (wss/https default 443) and
        /// returns false when the server's certificate does not pass the checks. When the server
        /// cannot be reached at all, the certificate cannot be judged and true is returned: the
        /// caller's own connect attempt then fails and retries.
        /// </summary>
        public bool ValidateCert(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                RPCSuiteLog.WriteLogFile("ValidateCert: invalid url");
                return false;
            }
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme != "wss" && scheme != "https")
            {
                // No TLS on this URL, so there is no certificate to check.
                return true;
            }
            int port = uri.IsDefaultPort || uri.Port <= 0 ? 443 : uri.Port;

            SslPolicyErrors policyErrors = SslPolicyErrors.None;
            bool checkedCertificate = false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connect = client.BeginConnect(uri.Host, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    {
                        RPCSuiteLog.WriteLogFile("ValidateCert: connect timed out [" + uri.Host + "]");
                        return true;
                    }
                    client.EndConnect(connect);
                    client.ReceiveTimeout = ConnectTimeout;
                    client.SendTimeout = ConnectTimeout;
                    using (SslStream ssl = new SslStream(client.GetStream(), false,
                        (sender, certificate, chain, errors) =>
                        {
                            checkedCertificate = true;
                            policyErrors = errors;
                            return errors == SslPolicyErrors.None;
                        }))
                    {
                        ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, true);
                    }
                }
            }
            catch (AuthenticationException ex)
            {
                RPCSuiteLog.WriteLogFile("ValidateCert: " + ex.Message);
            }
            catch (Exception ex)
            {
                if (!checkedCertificate)
                {
                    RPCSuiteLog.WriteLogFile("ValidateCert: server not reachable [" + uri.Host + "] " + ex.Message);
                    return true;
                }
            }

            if (!checkedCertificate)
            {
                return false;
            }
            if (policyErrors != SslPolicyErrors.None)
            {
                RPCSuiteLog.WriteLogFile("ValidateCert: certificate of [" + uri.Host + "] rejected: " + policyErrors);
                return false;
            }
            return true;
        }
    }
}

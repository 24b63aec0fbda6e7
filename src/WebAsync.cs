using System;
using System.Security.Cryptography.X509Certificates;

namespace WebAsync
{
    /// <summary>
    /// HTTP helper of the online player's Authenticate and VerifyKey. Only the constructor is
    /// used: it keeps the trusted certificates and the debug-build flag.
    /// </summary>
    public class WebAsync
    {
        private X509Certificate2Collection trustedCertificates;
        private bool isDebug;

        public WebAsync(X509Certificate2Collection trustedCertificates, bool isDebug)
        {
            this.trustedCertificates = trustedCertificates;
            this.isDebug = isDebug;
        }
    }
}

// Stand-in for the QuasaRo client SDK (see README, "Stand-ins"): accepts every server certificate
// while it lives.
using System;
using System.Net;
using System.Net.Security;

namespace QuasaRo.Common.Security
{
    public class AllowAllSslCertificatesManager : IDisposable
    {
        private readonly RemoteCertificateValidationCallback _previous;

        public AllowAllSslCertificatesManager()
        {
            _previous = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = _previous;
        }
    }
}

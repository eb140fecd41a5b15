using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using EldaNix.Server;

namespace EldaNix.Net.Server
{
    /// <summary>
    /// The listening server on a port of its own: Start runs the AsyncListener on a background thread.
    /// </summary>
    public class Server : AsyncListener
    {
        private int port;

        private bool secure = false;
        /// <summary>
        /// if true, the clients connect over TLS
        /// </summary>
        public bool Secure
        {
            set { secure = value; }
            get { return secure; }
        }

        public Server(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Starts listening on the port, and returns
        /// </summary>
        public void Start()
        {
            // The certificate is set before the thread starts, so the first accepted connection
            // already sees it. It is static on AsyncListener and applies to every listener in the
            // process.
            if (secure)
                Certificate = CreateCertificate();
            // StartListening stays in its accept loop, so it needs a thread of its own.
            Thread listening = new Thread(() => StartListening(port));
            // A background thread does not keep the process alive.
            listening.IsBackground = true;
            listening.Start();
        }

        /// <summary>
        /// A self-signed server certificate, made in memory
        /// </summary>
        private static X509Certificate2 CreateCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=EldaNix.Net", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from a day before now, so a peer whose clock is slightly behind still
                // accepts it. It expires after a year.
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    // through PFX, so that every platform's TLS can use the key
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}

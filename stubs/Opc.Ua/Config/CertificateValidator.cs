// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua): CertificateValidator and its event. Plain trust check against the directory stores.
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public partial interface ICertificateValidator
    {
        void Validate(X509Certificate2 certificate);
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public partial class CertificateValidationEventArgs : EventArgs
    {
        public CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate)
        {
            Error = error;
            Certificate = certificate;
        }

        public ServiceResult Error { get; }
        public X509Certificate2 Certificate { get; }
        public bool Accept { get; set; }
    }

    public partial class CertificateValidator : ICertificateValidator
    {
        private readonly object m_lock = new object();
        private readonly HashSet<string> m_validated = new HashSet<string>();
        private ApplicationConfiguration m_configuration;
        private CertificateTrustList m_trustedStore;
        private CertificateStoreIdentifier m_rejectedStore;

        public event CertificateValidationEventHandler CertificateValidation;

        public virtual Task Update(ApplicationConfiguration configuration)
        {
            // Only the stores are taken from the configuration. AutoAcceptUntrustedCertificates,
            // RejectSHA1SignedCertificates and MinimumCertificateKeySize are not applied as they
            // are in the SDK, so an untrusted certificate passes only when a CertificateValidation
            // handler accepts it.
            SecurityConfiguration security = configuration?.SecurityConfiguration;
            m_configuration = configuration;
            Update(security?.TrustedIssuerCertificates, security?.TrustedPeerCertificates, security?.RejectedCertificateStore);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The issuer store is dropped and no chain is built. A certificate counts as trusted only
        /// when its own thumbprint is in the trusted store or is the application's, whereas the SDK
        /// also trusts one whose issuer is in that store.
        /// </summary>
        public virtual void Update(CertificateTrustList issuerStore, CertificateTrustList trustedStore,
            CertificateStoreIdentifier rejectedCertificateStore)
        {
            lock (m_lock)
            {
                m_trustedStore = trustedStore;
                m_rejectedStore = rejectedCertificateStore;
                m_validated.Clear();
            }
        }

        public void ResetValidatedCertificates()
        {
            lock (m_lock)
            {
                m_validated.Clear();
            }
        }

        public void Validate(X509Certificate2 certificate) => Validate(new X509Certificate2Collection(certificate));

        // chain[0] is the certificate to check. Each error is raised as an event; one left unaccepted throws.
        public virtual void Validate(X509Certificate2Collection chain)
        {
            X509Certificate2 certificate = chain?.Count > 0 ? chain[0] : throw new ServiceResultException(StatusCodes.BadCertificateInvalid);
            lock (m_lock)
            {
                if (m_validated.Contains(certificate.Thumbprint))
                {
                    return;
                }
            }

            if (!IsTrusted(certificate))
            {
                Report(StatusCodes.BadCertificateUntrusted, certificate);
            }

            if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
            {
                Report(StatusCodes.BadCertificateTimeInvalid, certificate);
            }

            lock (m_lock)
            {
                m_validated.Add(certificate.Thumbprint);
            }
        }

        internal void Report(uint code, X509Certificate2 certificate)
        {
            ServiceResult error = new ServiceResult(code);
            CertificateValidationEventArgs args = new CertificateValidationEventArgs(error, certificate);
            CertificateValidation?.Invoke(this, args);
            if (!args.Accept)
            {
                SaveRejected(certificate);
                throw new ServiceResultException(code, $"Certificate '{certificate.Subject}' failed validation: 0x{code:X8}.");
            }
        }

        private bool IsTrusted(X509Certificate2 certificate)
        {
            CertificateStoreIdentifier store;
            lock (m_lock)
            {
                store = m_trustedStore;
            }

            X509Certificate2 own = m_configuration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
            return own?.Thumbprint == certificate.Thumbprint ||
                   LoadStore(store).Any(c => c.Thumbprint == certificate.Thumbprint);
        }

        internal static IEnumerable<X509Certificate2> LoadStore(CertificateStoreIdentifier store)
        {
            string certs = store?.StorePath == null ? null : Path.Combine(store.StorePath, "certs");
            if (certs == null || !Directory.Exists(certs))
            {
                yield break;
            }

            foreach (string file in Directory.GetFiles(certs))
            {
                X509Certificate2 certificate = null;
                try
                {
                    certificate = X509CertificateLoader.LoadCertificateFromFile(file);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                }

                if (certificate != null)
                {
                    yield return certificate;
                }
            }
        }

        private void SaveRejected(X509Certificate2 certificate)
        {
            string path = m_rejectedStore?.StorePath;
            if (path == null)
            {
                return;
            }

            try
            {
                string certs = Directory.CreateDirectory(Path.Combine(path, "certs")).FullName;
                File.WriteAllBytes(Path.Combine(certs, FileName(certificate) + ".der"), certificate.RawData);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        internal static string FileName(X509Certificate2 certificate)
        {
            string name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return $"{name} [{certificate.Thumbprint}]";
        }
    }
}

// Stand-in for the OPC Foundation UA .NET Standard SDK (Opc.Ua.Configuration): ApplicationInstance. Finds, creates and deletes the instance certificate in its directory store; starts the server in-process.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua.Configuration
{
    public partial class ApplicationInstance
    {
        public ApplicationConfiguration ApplicationConfiguration { get; set; }
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ConfigSectionName { get; set; }
        public ServerBase Server { get; private set; }

        public Task Start(ServerBase server)
        {
            server.Start(ApplicationConfiguration);
            Server = server;
            return Task.CompletedTask;
        }

        public void Stop()
        {
            Server?.Stop();
            Server = null;
        }

        // Finds the certificate (or creates a self-signed one), then checks it with the configuration's validator.
        public Task<bool> CheckApplicationInstanceCertificates(bool silent, ushort lifeTimeInMonths, CancellationToken ct = default)
        {
            // silent and ct are not used, and this stub never prompts; the SDK's version may show
            // a prompt when silent is false.
            ApplicationConfiguration configuration = ApplicationConfiguration;
            CertificateIdentifier id = configuration?.SecurityConfiguration?.ApplicationCertificate;
            if (id?.StorePath == null)
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "The configuration has no application certificate store.");
            }

            X509Certificate2 certificate;
            try
            {
                certificate = Find(id) ?? Create(configuration, id, lifeTimeInMonths);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException)
            {
                throw new ServiceResultException(ServiceResult.Create(e, StatusCodes.BadConfigurationError, "The application certificate could not be found or created."));
            }
            id.Certificate = certificate;

            CertificateValidator validator = configuration.CertificateValidator;
            if (validator == null)
            {
                validator = new CertificateValidator();
                validator.Update(configuration);
            }

            validator.Validate(new X509Certificate2Collection(certificate));
            X509SubjectAlternativeNameExtension names = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
            List<string> certificateHosts = names == null ? new List<string>() :
                names.EnumerateDnsNames().Concat(names.EnumerateIPAddresses().Select(a => a.ToString())).ToList();
            if (Hosts(configuration).Any(h => !certificateHosts.Contains(h, StringComparer.OrdinalIgnoreCase)))
            {
                validator.Report(StatusCodes.BadCertificateHostNameInvalid, certificate);
            }

            return Task.FromResult(true);
        }

        public Task DeleteApplicationInstanceCertificate(string[] profileIds = null, CancellationToken ct = default)
        {
            CertificateIdentifier id = ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate;
            if (id?.StorePath == null)
            {
                return Task.CompletedTask;
            }

            foreach (X509Certificate2 certificate in CertificateValidator.LoadStore(new CertificateStoreIdentifier { StorePath = id.StorePath }).Where(c => Matches(id, c)))
            {
                string name = CertificateValidator.FileName(certificate);
                foreach (string folder in new[] { "certs", "private" })
                {
                    string path = Path.Combine(id.StorePath, folder);
                    foreach (string file in Directory.Exists(path) ? Directory.GetFiles(path, name + ".*") : Array.Empty<string>())
                    {
                        File.Delete(file);
                    }
                }
            }

            id.Certificate = null;
            return Task.CompletedTask;
        }

        private static IEnumerable<string> Hosts(ApplicationConfiguration configuration) =>
            (configuration.ServerConfiguration?.BaseAddresses ?? Enumerable.Empty<string>())
                .Select(a => Uri.TryCreate(a, UriKind.Absolute, out Uri uri) ? uri.IdnHost : null)
                .Where(h => !string.IsNullOrEmpty(h)).Distinct(StringComparer.OrdinalIgnoreCase);

        private static bool Matches(CertificateIdentifier id, X509Certificate2 certificate) =>
            id.SubjectName == null ||
            (id.SubjectName.Contains('=')
                ? new X500DistinguishedName(id.SubjectName).Name == certificate.SubjectName.Name
                : id.SubjectName == certificate.GetNameInfo(X509NameType.SimpleName, false));

        // The newest matching certificate in <store>/certs whose private key is in <store>/private as .pfx or .pem.
        private static X509Certificate2 Find(CertificateIdentifier id)
        {
            foreach (X509Certificate2 certificate in CertificateValidator.LoadStore(new CertificateStoreIdentifier { StorePath = id.StorePath })
                         .Where(c => Matches(id, c)).OrderByDescending(c => c.NotAfter))
            {
                string key = Path.Combine(id.StorePath, "private", CertificateValidator.FileName(certificate));
                if (File.Exists(key + ".pfx"))
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(key + ".pfx", null, X509KeyStorageFlags.Exportable);
                }

                if (File.Exists(key + ".pem"))
                {
                    using RSA rsa = RSA.Create();
                    rsa.ImportFromPem(File.ReadAllText(key + ".pem"));
                    return certificate.CopyWithPrivateKey(rsa);
                }
            }

            return null;
        }

        // Self-signed RSA 2048; SAN holds the application URI, the host name and the base address hosts.
        private static X509Certificate2 Create(ApplicationConfiguration configuration, CertificateIdentifier id, ushort lifeTimeInMonths)
        {
            string subject = id.SubjectName ?? configuration.ApplicationName;
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest(
                new X500DistinguishedName(subject.Contains('=') ? subject : "CN=" + subject), rsa,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            if (Uri.TryCreate(configuration.ApplicationUri, UriKind.Absolute, out Uri applicationUri))
            {
                names.AddUri(applicationUri);
            }

            foreach (string host in Hosts(configuration).Prepend(Dns.GetHostName()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IPAddress.TryParse(host, out IPAddress address))
                {
                    names.AddIpAddress(address);
                }
                else
                {
                    names.AddDnsName(host);
                }
            }

            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature |
                X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment |
                X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            using X509Certificate2 created = request.CreateSelfSigned(notBefore, notBefore.AddMonths(lifeTimeInMonths));
            string name = CertificateValidator.FileName(created);
            string pfx = Path.Combine(Directory.CreateDirectory(Path.Combine(id.StorePath, "private")).FullName, name + ".pfx");
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(id.StorePath, "certs")).FullName, name + ".der"), created.RawData);
            File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        }
    }
}

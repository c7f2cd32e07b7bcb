using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Welteria.Client.DistributionService
{
    /// <summary>
    /// Serves the NZIS services' certificates from the file that the configuration names:
    /// <code>
    /// &lt;NzisServicesCertificates&gt;
    ///   &lt;Certificate purpose="NzisBaseServices"&gt;Base64 DER&lt;/Certificate&gt;
    ///   &lt;Certificate purpose="EsidEncryption"&gt;Base64 DER&lt;/Certificate&gt;
    /// &lt;/NzisServicesCertificates&gt;
    /// </code>
    /// A relative path is taken from the folder of this assembly, where its configuration lies.
    /// </summary>
    public class DistributionServiceClient
    {
        private readonly string _CertificatesFile;

        public DistributionServiceClient(string certificatesFile)
        {
            _CertificatesFile = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath), certificatesFile);
        }

        public X509Certificate2[] GetCertificatesForNzisBaseServices()
        {
            return GetCertificates("NzisBaseServices");
        }

        public X509Certificate2[] GetCertificatesForEsidEncryption()
        {
            return GetCertificates("EsidEncryption");
        }

        private X509Certificate2[] GetCertificates(string purpose)
        {
            return XDocument.Load(_CertificatesFile).Root.Elements("Certificate")
                .Where(certificate => (string)certificate.Attribute("purpose") == purpose)
                .Select(certificate => new X509Certificate2(Convert.FromBase64String(certificate.Value.Trim())))
                .ToArray();
        }
    }
}

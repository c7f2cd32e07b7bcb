/*
 * Describes RSA PKCS#1 v1.5 signatures over SHA-256 so that SignedXml, which finds a description
 * through CryptoConfig by the algorithm URI, can create and check rsa-sha256 signatures.
 */
using System.Security.Cryptography;

namespace Welteria.Client.XmlSigning
{
    /// <summary>
    /// The signature description of http://www.w3.org/2001/04/xmldsig-more#rsa-sha256 for SignedXml.
    /// </summary>
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSA).FullName;
            // The base class creates the digest from this type name, so hashing uses SHA-256.
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            var deformatter = new RSAPKCS1SignatureDeformatter(key);
            // Setting SHA256 makes the PKCS#1 DigestInfo carry SHA-256's identifier, matching the
            // digest named above; the formatter below does the same for signing.
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }
    }
}

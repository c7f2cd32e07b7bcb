/*
 * Maps the object identifier that opens a CMS ContentInfo to BouncyCastle's CmsContentType, for
 * the CMS handling used on legacy Windows.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;

namespace Welteria.Client.Pkcs7
{
    /// <summary>
    /// Used on legacy Windows (Vista and lower) only.
    /// </summary>
    internal static class PkcsHelper
    {
        /// <summary>
        /// The content type of a CMS ContentInfo, read from its first element.
        /// </summary>
        internal static CmsContentType GetContentType(Asn1SequenceParser contentInfo)
        {
            // ReadObject advances the parser, so afterwards it sits at the content; the cast
            // throws InvalidCastException when the first element is not an object identifier.
            var contentType = (DerObjectIdentifier)contentInfo.ReadObject().ToAsn1Object();
            if (contentType.Equals(CmsObjectIdentifiers.Data)) return CmsContentType.DATA;
            if (contentType.Equals(CmsObjectIdentifiers.SignedData)) return CmsContentType.SIGNEDDATA;
            if (contentType.Equals(CmsObjectIdentifiers.EnvelopedData)) return CmsContentType.ENVELOPEDDATA;
            if (contentType.Equals(CmsObjectIdentifiers.SignedAndEnvelopedData)) return CmsContentType.SIGNEDANDENVELOPEDDATA;
            if (contentType.Equals(CmsObjectIdentifiers.DigestedData)) return CmsContentType.DIGESTEDDATA;
            if (contentType.Equals(CmsObjectIdentifiers.EncryptedData)) return CmsContentType.ENCRYPTEDDATA;
            if (contentType.Equals(CmsObjectIdentifiers.CompressedData)) return CmsContentType.COMPRESSEDDATA;
            // Any identifier outside these seven yields UNKNOWN instead of an exception, so
            // callers must check for it; a SignedData ContentInfo, for example, returns
            // SIGNEDDATA.
            return CmsContentType.UNKNOWN;
        }
    }
}

/*
 * Builds, protects and reads ESID content. Constructing an object with an eHtalk message parses
 * the message, copies its all_compositions elements out through an XSLT, and hashes each one with
 * Canonical XML plus SHA-256 together with its rc_id. Encode turns IDPrZS, IDAT and these hashes
 * into DER, signs that as CMS SignedData and wraps the result in CMS EnvelopedData for the
 * recipients. Deserialize runs Decode, which reverses those steps and reports signature trust as
 * an EsidSignatureStatus. The namespace manager is shared state: the XmlDocument overload of
 * ComputeAllCompositionsHashCollection creates it before the extraction and rc_id lookups that
 * depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Xml;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1;
using System.Xml.Xsl;
using System.IO;
using System.Runtime.InteropServices;

namespace eHealth.Security.Esid
{
    /// <summary>
    /// Sign, Encrypt, Decrypt and VerifyAndUnwrapSignature are virtual, so a subclass can swap the
    /// cryptographic backend while Encode and Decode keep their order.
    /// </summary>
    internal class Esid
    {
        /// <summary>
        /// Null until the XmlDocument overload of ComputeAllCompositionsHashCollection sets it;
        /// maps the eht and cen prefixes used by the XPath constants.
        /// </summary>
        private XmlNamespaceManager _XnsManager;

        static readonly Oid DigestAlgorithm = new Oid(CompositionHash.SHA256AlgorithmIdentifier);
        static readonly Oid EncryptionAlgorithm = new Oid("2.16.840.1.101.3.4.1.42");  //aes256
        /// <summary>
        /// HRESULTs compared with Marshal.GetHRForException to turn CMS failures into an
        /// EsidSignatureStatus.
        /// </summary>
        protected const int CRYPT_ERROR_REVOCATION_LIST_UREACHABLE = unchecked((int)0x80092013);  //-2146885613
        protected const int CRYPT_ERROR_INVALID_ALGORITHM = unchecked((int)0x80090008);           //-2146893816
        protected const int CRYPT_ERROR_BAD_SIGNATURE = unchecked((int)0x80090006);               //-2146893818  
        /// <summary>
        /// Version given to newly built objects; decoded objects take their version from the
        /// content.
        /// </summary>
        protected const int CURRENT_ESID_VERSION = 1;

        public int Version { get; private set; }
        public string IDAT { get; private set; }
        public string IDPrZS { get; private set; }
        public CompositionHashCollection CompositionHashList { get; private set; }

        /// <summary>
        /// Leaves every property unset for Decode to fill.
        /// </summary>
        protected Esid() { }

        public Esid(string idPrZS)
            : this(idPrZS, null, null)
        { }

        public Esid(string idPrZS, string idAT)
            : this(idPrZS, idAT, null)
        { }

        /// <summary>
        /// A null or empty message leaves an empty hash collection; otherwise, failures in XML
        /// loading, extraction, rc_id lookup or hashing surface as exceptions from this
        /// constructor.
        /// </summary>
        public Esid(string idPrZS, string idAT, string eHtalkMessage)
        {
            CompositionHashList = new CompositionHashCollection();
            Version = CURRENT_ESID_VERSION;
            IDPrZS = idPrZS;
            IDAT = idAT;
            if (!String.IsNullOrEmpty(eHtalkMessage))
            {
                CompositionHashList = ComputeAllCompositionsHashCollection(eHtalkMessage);
            }
        }


        private static readonly string XPATH_ALL_COMP =
                @"/eht:eHtalkMessage/eht:Body/eht:Data/cen:EHR_EXTRACT/cen:all_compositions";
        /// <summary>
        /// Absolute path inside the document made by the XSLT, whose root is the unqualified
        /// ESID_EXTRACT element.
        /// </summary>
        private static readonly string XPATH_ALL_COMP_EX =
                @"/ESID_EXTRACT/cen:all_compositions";
        /// <summary>
        /// Takes the rc_id directly under a composition whose synthesised child reads false, or the
        /// rc_id under content when it reads true, compared case-insensitively; for example,
        /// synthesised 'TRUE' lowercases to 'true' and selects content/rc_id, while a missing or
        /// other value matches nothing.
        /// </summary>
        private static readonly string XPATH_RCID =
                @"./cen:rc_id[translate(../cen:synthesised,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz') = 'false']|./cen:content/cen:rc_id[translate(../../cen:synthesised,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz') = 'true']";
        /// <summary>
        /// Copies every all_compositions element found at the eHtalk message path under a new
        /// ESID_EXTRACT root, so later queries see only those elements.
        /// </summary>
        private static readonly string XSL_TRANSFORMATION_SCHEMA = @"<xsl:stylesheet   version='2.0'
                    xmlns:xsl='http://www.w3.org/1999/XSL/Transform' 
                    xmlns:eht='http://eHealth.gov.sk/eHtalkMessage'
                    xmlns:cen='CEN/13606/RM'
                    exclude-result-prefixes='eht xsl cen'
                    >
<xsl:output method='xml' indent='no' />

<xsl:template match='/|comment()|processing-instruction()'>
    <ESID_EXTRACT>
        <xsl:copy-of select='eht:eHtalkMessage/eht:Body/eht:Data/cen:EHR_EXTRACT/cen:all_compositions' />
    </ESID_EXTRACT>
</xsl:template>

</xsl:stylesheet>";
        

        /// <summary>
        /// Exceptions from decryption, CMS decoding or ASN.1 parsing propagate; a returned object
        /// still needs signatureStatus checked, since content is returned even when the signature
        /// is invalid.
        /// </summary>
        public static T Deserialize<T>(byte[] esidRawData, X509Certificate2 recipient, out EsidSignatureStatus signatureStatus)
            where T : Esid, new()
        {
            T esidObject = new T();
            esidObject.Decode(esidRawData, recipient, out signatureStatus);
            return esidObject;
        }

        /// <summary>
        /// Signs before encrypting, so the envelope carries the SignedData; Decode must therefore
        /// decrypt first and then unwrap the signature.
        /// </summary>
        public byte[] Encode(X509Certificate2 signer, X509Certificate2[] recipients)
        {
            byte[] encoded = PrepareEsidContentAsn1();
            encoded = Sign(encoded, signer);
            encoded = Encrypt(encoded, recipients);
            return encoded;
        }

        /// <summary>
        /// Embeds the content in the SignedData and signs it with SHA-256 and a signing-time
        /// attribute; the signer certificate needs an accessible private key.
        /// </summary>
        protected virtual byte[] Sign(byte[] esidContentRawData, X509Certificate2 signerCertificate)
        {
            ContentInfo cinfo = new ContentInfo(esidContentRawData);
            SignedCms cms = new SignedCms(cinfo);
            CmsSigner signer = new CmsSigner(signerCertificate);
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            signer.DigestAlgorithm = DigestAlgorithm;
            cms.ComputeSignature(signer);
            byte[] signedData = cms.Encode();
            return signedData;
        }

        /// <summary>
        /// Every certificate in recipients becomes a CmsRecipient, so each of them can decrypt; the
        /// content is encrypted with the algorithm named by EncryptionAlgorithm.
        /// </summary>
        protected virtual byte[] Encrypt(byte[] esidContentRawData, X509Certificate2[] recipients)
        {
            ContentInfo content = new ContentInfo(esidContentRawData);
            AlgorithmIdentifier contentEncryptionAlgorithm = new AlgorithmIdentifier(EncryptionAlgorithm);
            EnvelopedCms cms = new EnvelopedCms(content, contentEncryptionAlgorithm);
            CmsRecipientCollection recipientListCms = new CmsRecipientCollection();
            foreach (var i in recipients)
            {
                recipientListCms.Add(new CmsRecipient(i));
            }
            cms.Encrypt(recipientListCms);
            byte[] encryptedContent = cms.Encode();
            return encryptedContent;
        }

        protected virtual byte[] Decrypt(byte[] esidRawData, X509Certificate2 recipientCertificate)
        {
            return Welteria.Client.EhealthCryptoController.DecryptData(esidRawData, recipientCertificate);
        }

        /// <summary>
        /// Verification runs in two passes: the first checks the signature and the certificate
        /// chain, and the second, run whenever the first did not give OK, checks the signature
        /// alone. Example: a chain check that fails with an unlisted HRESULT leaves NotVerified,
        /// the signature-only pass succeeds, and the result is UnableToVerifySigner.
        /// </summary>
        protected virtual byte[] VerifyAndUnwrapSignature(byte[] esidRawData, out EsidSignatureStatus signatureStatus)
        {
            signatureStatus = EsidSignatureStatus.NotVerified;

            SignedCms cms = new SignedCms();
            // Malformed data throws here, outside the handlers.
            cms.Decode(esidRawData);
            try
            { 
                cms.CheckSignature(false); //verify with the certificate chain
                signatureStatus = EsidSignatureStatus.OK;
            }
            catch (CryptographicException err)
            {
                // The two known HRESULTs become a status. Any other code, such as an untrusted or
                // expired signer, leaves the outcome to the signature-only pass.
                switch (Marshal.GetHRForException(err))
                {
                    case CRYPT_ERROR_BAD_SIGNATURE:
                        signatureStatus = EsidSignatureStatus.InvalidSignature;
                         break;
                    case CRYPT_ERROR_REVOCATION_LIST_UREACHABLE:
                        signatureStatus = EsidSignatureStatus.UnableToVerifySigner;
                         break;
                    default:
                         signatureStatus = EsidSignatureStatus.NotVerified;
                         break;
                }
            }
            catch
            {
                signatureStatus = EsidSignatureStatus.NotVerified;
            }

            if (signatureStatus != EsidSignatureStatus.OK)
            {
                try
                {
                    // Also runs after an InvalidSignature from the first pass, and its outcome
                    // replaces that status.
                    cms.CheckSignature(true);// verify the signature only
                    signatureStatus = EsidSignatureStatus.UnableToVerifySigner;
                }
                catch (CryptographicException err)
                {
                    switch (Marshal.GetHRForException(err))
                    {
                        case CRYPT_ERROR_BAD_SIGNATURE:
                            signatureStatus = EsidSignatureStatus.InvalidSignature;
                            break;
                        case CRYPT_ERROR_REVOCATION_LIST_UREACHABLE:
                            signatureStatus = EsidSignatureStatus.UnableToVerifySigner;
                            break;
                        default:
                            // Only unrecognised CryptographicExceptions from this pass escape to
                            // the caller; other exception types are not caught here.
                            throw new CryptographicException(string.Format("Unable to verify ESID signature. {1} [HResult:{0}]", Marshal.GetHRForException(err), err.Message), err);
                    }
                }
            }
            // Content is returned whatever the status, leaving the decision to the caller.
            return cms.ContentInfo.Content;
        }

        /// <summary>
        /// An entry is encoded only if the algorithm OID value, the hash, the Rcid root and a
        /// non-empty extension are all present; other entries are dropped without error. A non-null
        /// but empty list still produces a compositions object, so the [1] member is passed on.
        /// </summary>
        private byte[] PrepareEsidContentAsn1()
        {
            ESIDContentCompositionsAsn1 compositionsAsn1 = null;
            if (CompositionHashList != null)
            {
                compositionsAsn1 = new ESIDContentCompositionsAsn1();
                foreach (CompositionHash i in CompositionHashList)
                {
                    if (i.HashAlhorithm.Value != null
                        && i.Hash != null
                        && i.RcidValue.Root != null
                        && !string.IsNullOrEmpty(i.RcidValue.Extension))
                    {
                        RcidAsn1 rcidAsn1 = new RcidAsn1(i.RcidValue.Root.Value, i.RcidValue.Extension);
                        compositionsAsn1.Add(i.HashAlhorithm.Value, i.Hash, rcidAsn1);
                    }
                }
            }

            ESIDContentAsn1 esidAsn1 = new ESIDContentAsn1(IDPrZS, IDAT, compositionsAsn1);
            return esidAsn1.GetDerEncoded();
        }

        /// <summary>
        /// Replaces all properties from the content, including Version, which the ASN.1 parser
        /// requires to be 1; a decoded top-level object that is not a sequence fails the cast.
        /// </summary>
        private void Decode(byte[] esidRawData, X509Certificate2 decryptionCertificate, out EsidSignatureStatus signatureStatus)
        {
            byte[] decodedData = Decrypt(esidRawData, decryptionCertificate);

            decodedData = VerifyAndUnwrapSignature(decodedData, out signatureStatus);

            ESIDContentAsn1 esidAsn1 = new ESIDContentAsn1((Asn1Sequence)Asn1Object.FromByteArray(decodedData));

            IDPrZS = esidAsn1.IdPrZS;
            IDAT = esidAsn1.IdAt;
            Version = esidAsn1.Version;
            CompositionHashList = new CompositionHashCollection();

            if (esidAsn1.Compositions != null && esidAsn1.Compositions.Items.Count > 0)
            {
                foreach (ESIDContentCompositionAsn1 i in esidAsn1.Compositions.Items)
                {
                    Rcid rcid = new Rcid
                    { 
                        Root = new Oid(i.RcIdValue.Root),
                        Extension = i.RcIdValue.Extension
                    };
                    // Rcids repeated in the content make Add throw ArgumentException.
                    CompositionHashList.Add(new CompositionHash(rcid, i.HashValue, new Oid(i.HashOidValue)));
                }
            }
        }


        /// <summary>
        /// The namespace manager must be created before extraction and rc_id lookup. Example: a
        /// message with two all_compositions elements gives two entries; a message with none throws
        /// AllCompositionsElementNotFoundException, and two elements sharing one rc_id make the
        /// collection throw ArgumentException.
        /// </summary>
        private CompositionHashCollection ComputeAllCompositionsHashCollection(XmlDocument ehtalkMessage)
        {
            _XnsManager = new XmlNamespaceManager(ehtalkMessage.NameTable);
            _XnsManager.AddNamespace("eht", "http://eHealth.gov.sk/eHtalkMessage");
            _XnsManager.AddNamespace("cen", "CEN/13606/RM");

            XmlNode[] allCompositionNodes = ExtractCompositionsFromEhtalkMessage(ehtalkMessage);

            if (allCompositionNodes == null || allCompositionNodes.Length == 0)
            {
                throw new AllCompositionsElementNotFoundException();
            }

            CompositionHashCollection compositionHashCollection = new CompositionHashCollection();

            foreach (var i in allCompositionNodes)
            {
                CompositionHash compositionHash = ComputeCompositionHash(i);
                compositionHashCollection.Add(compositionHash);
            }
            return compositionHashCollection;
        }

        private CompositionHashCollection ComputeAllCompositionsHashCollection(string ehtalkMessage)
        {
            XmlDocument eHtalkXmlDoc = new XmlDocument();
            // With no XmlResolver, parsing fetches no external DTDs or entities.
            eHtalkXmlDoc.XmlResolver = null;
            try
            {
                eHtalkXmlDoc.LoadXml(ehtalkMessage);
            }
            catch(Exception err)
            {
                // Any parse failure is rewrapped, keeping the original as the inner exception.
                throw new UnableToLoadEhtalkMessageXmlDataException(err.Message, err);
            }

            return ComputeAllCompositionsHashCollection(eHtalkXmlDoc);
        }

        private CompositionHash ComputeCompositionHash(XmlNode allCompositionNode)
        {
            Rcid rcid = GetRcid(allCompositionNode);
            byte[] rawHash = ComputeXmlNodeSha256Hash(allCompositionNode);
            // Hashes made here are always tagged with the SHA-256 OID.
            return new CompositionHash(rcid, rawHash, new Oid(CompositionHash.SHA256AlgorithmIdentifier));
        }

        private Rcid GetRcid(XmlNode allCompositionNode)
        {
            // Exactly one match is required: none throws RcidNotFoundException, and more than one
            // throws TooManyRcidException.
            XmlNodeList ids = allCompositionNode.SelectNodes(XPATH_RCID, _XnsManager);
            if (ids == null || ids.Count == 0)
            {
                throw new RcidNotFoundException();
            }
            else if(ids != null && ids.Count > 1)
            {
                throw new TooManyRcidException();
            }
            // Root and extension come from the child elements named root and extension of the
            // matched rc_id.
            Rcid rcId = new Rcid { Extension = ids[0]["extension"].InnerText, Root = new Oid(ids[0]["root"].InnerText) };
            return rcId;
        }

        /// <summary>
        /// Round-trips the node through UTF-8 text into its own XmlDocument, so the canonicalizer
        /// sees the node as a standalone document root.
        /// </summary>
        private XmlDocument ConvertXmlNodeToXmlDocument(XmlNode node)
        {
            XmlDocument document = new XmlDocument();
            using (MemoryStream stream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new System.Text.UTF8Encoding();
                XmlWriter writer = XmlWriter.Create(stream, settings);
                node.WriteTo(writer);
                writer.Flush();
                string nodeToString = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                document.Load(new StringReader(nodeToString));
            }
            return document;
        }

        /// <summary>
        /// Canonicalizes with XmlDsigC14NTransform, which by default omits comments, then hashes
        /// the canonical bytes with SHA-256; any failure, including one during the document
        /// conversion, becomes a ComputeHashException.
        /// </summary>
        private byte[] ComputeXmlNodeSha256Hash(XmlNode xmlNodeToHash)
        {
            byte[] hash = null;
            try
            {
                XmlDocument doc = ConvertXmlNodeToXmlDocument(xmlNodeToHash);
                System.Security.Cryptography.Xml.XmlDsigC14NTransform transform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                transform.LoadInput(doc);
                using (var st = (Stream)transform.GetOutput(typeof(Stream)))
                {
                    SHA256 ha = SHA256.Create();
                    hash = ha.ComputeHash(st);
                    st.Close();
                }
            }
            catch(Exception err)
            {
                throw new ComputeHashException(string.Format("Unable to compute composition hash. {0}", err.Message), err);
            }
            return hash;            
        }

        /// <summary>
        /// Runs the XSLT into memory, reparses the output and lists its all_compositions elements;
        /// the array may be empty, and the caller treats that as an error.
        /// </summary>
        private XmlNode[] ExtractCompositionsFromEhtalkMessage(XmlDocument ehtalkMessage)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(XSL_TRANSFORMATION_SCHEMA)));
            MemoryStream ms = new MemoryStream();
            transform.Transform(ehtalkMessage, null, ms);
            ms.Position = 0;
            StreamReader reader = new StreamReader(ms);
            string esidDocContent = reader.ReadToEnd();
            reader.Close();

            XmlDocument esidDoc = new XmlDocument();
            esidDoc.LoadXml(esidDocContent);
            XmlNodeList allCompositions = esidDoc.DocumentElement.SelectNodes(XPATH_ALL_COMP_EX, _XnsManager);
            List<XmlNode> compositionList = new List<XmlNode>();
            foreach (XmlNode i in allCompositions)
            {
                compositionList.Add(i);
            }
            return compositionList.ToArray();
        }
    }
}

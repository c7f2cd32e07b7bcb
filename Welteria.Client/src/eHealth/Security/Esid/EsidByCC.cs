/*
 * Variant of Esid that picks its cryptographic backend on each call. When
 * EhealthCryptoController.IsLegacyWindowsVersion() is true, signing, encryption, decryption and
 * verification go to the controller and Helper methods; otherwise they go to the base Esid
 * implementations. Encode and Decode from the base class keep their order either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Cms;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Globalization;
using System.Runtime.InteropServices;

namespace eHealth.Security.Esid
{
    internal class EsidByCC : Esid
    {
        /// <summary>
        /// Runs from a two-digit year through seconds; Sign appends Z, giving twelve digits
        /// followed by Z in UTC.
        /// </summary>
        internal const string SigningTimeFormat = "yyMMddHHmmss";
        /// <summary>
        /// This public parameterless constructor lets the type satisfy Deserialize's new()
        /// constraint.
        /// </summary>
        public EsidByCC() : base()
        { }

        public EsidByCC(string idPrZS) : base(idPrZS)
        { }

        public EsidByCC(string idPrZS, string idAT)
            : base(idPrZS, idAT)
        { }

        public EsidByCC(string idPrZS, string idAT, string eHtalkMessage)
            : base(idPrZS, idAT, eHtalkMessage)
        { }

        protected override byte[] Encrypt(byte[] esidContentRawData, X509Certificate2[] recipients)
        {
            // Checked on every call rather than cached.
            if (Welteria.Client.EhealthCryptoController.IsLegacyWindowsVersion())
            {
                return Welteria.Client.EhealthCryptoController.EncryptData(esidContentRawData, recipients);
            }
            else
            {
                return base.Encrypt(esidContentRawData, recipients);
            }
        }

        protected override byte[] Decrypt(byte[] esidRawData, X509Certificate2 recipientCertificate)
        {
            if (Welteria.Client.EhealthCryptoController.IsLegacyWindowsVersion())
            {
                return Welteria.Client.EhealthCryptoController.DecryptDataUsingBcc(esidRawData, recipientCertificate);
            }
            else
            {
                return base.Decrypt(esidRawData, recipientCertificate);
            }
        }

        /// <summary>
        /// On the legacy path, the signing time is passed as a formatted string under the PKCS #9
        /// signing-time OID instead of as a Pkcs9SigningTime object.
        /// </summary>
        protected override byte[] Sign(byte[] esidContentRawData, X509Certificate2 signerCertificate)
        {
            if (Welteria.Client.EhealthCryptoController.IsLegacyWindowsVersion())
            {
                string signingTimeOid = PkcsObjectIdentifiers.Pkcs9AtSigningTime.Id;
                string signingTime = DateTime.UtcNow.ToString(SigningTimeFormat, CultureInfo.InvariantCulture) + "Z";
                List<Welteria.Client.SignedAttribute> signedAttr = new List<Welteria.Client.SignedAttribute>();
                signedAttr.Add(new Welteria.Client.SignedAttribute(signingTimeOid, signingTime));

                return Welteria.Client.EhealthCryptoController.SignDataUsingBC(esidContentRawData, signerCertificate, signedAttr.ToArray());
            }
            else
            {
                return base.Sign(esidContentRawData, signerCertificate);
            }
        }

        /// <summary>
        /// On the legacy path, unlike in the base method, an unrecognised CryptographicException in
        /// the first pass is rethrown instead of leading to a signature-only check.
        /// </summary>
        protected override byte[] VerifyAndUnwrapSignature(byte[] esidRawData, out EsidSignatureStatus signatureStatus)
        {
            if (!Welteria.Client.EhealthCryptoController.IsLegacyWindowsVersion())
            {
                return base.VerifyAndUnwrapSignature(esidRawData, out signatureStatus);
            }
            signatureStatus = EsidSignatureStatus.NotVerified;
            try
            {
                Welteria.Client.Helper.VerifySignatureUsingBC(esidRawData, false); //first verify with the signer certificate
                signatureStatus = EsidSignatureStatus.OK;
            }
            catch (System.Security.Cryptography.CryptographicException err)
            {
                switch (Marshal.GetHRForException(err))
                {
                    case CRYPT_ERROR_BAD_SIGNATURE: //-2146893818 0x80090006 The signature is invalid. 
                        signatureStatus = EsidSignatureStatus.InvalidSignature;
                        break;
                    case CRYPT_ERROR_REVOCATION_LIST_UREACHABLE: //-2146885613
                        signatureStatus = EsidSignatureStatus.UnableToVerifySigner;
                        break;
                    default:
                        throw new System.Security.Cryptography.CryptographicException(string.Format("Unable to verify ESID signature. {1} [HResult:{0}]", Marshal.GetHRForException(err), err.Message), err);
                }
            }
            catch
            {
                // Non-cryptographic failures fall to NotVerified and trigger the signature-only
                // pass.
                signatureStatus = EsidSignatureStatus.NotVerified;
            }
            // Runs only after NotVerified, so an InvalidSignature or UnableToVerifySigner result
            // from the first pass is kept. This call has no handler: if it fails, its exception
            // reaches the caller, and if it succeeds, the signer is reported as unverified.
            if (signatureStatus == EsidSignatureStatus.NotVerified)
            {
                Welteria.Client.Helper.VerifySignatureUsingBC(esidRawData, true);// verify the signature only
                signatureStatus = EsidSignatureStatus.UnableToVerifySigner;
            }
            // Content is extracted whatever the status, as in the base method.
            return Welteria.Client.Helper.GetSignedMessageContent(esidRawData);
        }

        

    }
}

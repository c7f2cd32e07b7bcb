/*
 * Static helpers that validate an X.509 certificate chain, verify and unpack CMS signed data with
 * BouncyCastle, and match a smart card ATR against a mask. VerifySignatureUsingBC hands each
 * signer certificate to ValidateCertificate, with revocation checked online, unless asked to check
 * the signature alone. Except for DistinguishATR, failures are reported by throwing rather than by
 * a return value. A CryptographicException carries one of the private error constants as its code.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using System.ServiceModel;

namespace Welteria.Client
{
    internal static class Helper
    {
        private const int CRYPT_ERROR_REVOCATION_LIST_UREACHABLE = unchecked((int)0x80092013);
        private const int CRYPT_ERROR_INVALID_ALGORITHM = unchecked((int)0x80090008);
        private const int CRYPT_ERROR_BAD_SIGNATURE = unchecked((int)0x80090006);
        internal static void ValidateCertificate(X509Certificate2 certificate)
        {
            // Revocation is checked online by default.
            ValidateCertificate(certificate, true);
        }
        internal static void ValidateCertificate(X509Certificate2 certificate, bool checkRevocation)
        {
            X509Chain walker = new X509Chain();
            // Only the end certificate's revocation is checked, not that of the intermediate or
            // root certificates.
            walker.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            walker.ChainPolicy.RevocationMode = (checkRevocation) ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
            // The bool that Build returns is not used. The result is judged from ChainStatus
            // alone, and an empty status list passes.
            walker.Build(certificate);

            if ((walker.ChainStatus != null) && (walker.ChainStatus.Length > 0))
            {
                Dictionary<string, string> validationErrorsData = new Dictionary<string, string>();
                int errorCount = 1;
                foreach (X509ChainStatus status in walker.ChainStatus)
                {
                    if (status.Status != X509ChainStatusFlags.NoError)
                    {
                        // An unknown or offline revocation status throws at once with the
                        // revocation-list code. Errors already collected are discarded, and later
                        // statuses are not looked at.
                        if ((status.Status == X509ChainStatusFlags.RevocationStatusUnknown) ||
                            (status.Status == X509ChainStatusFlags.OfflineRevocation))
                        {
                            throw new CryptographicException(CRYPT_ERROR_REVOCATION_LIST_UREACHABLE);
                        }
                        else
                        {
                            // Keys count only real errors, starting at 1. Two failing statuses
                            // give "ChainStatus_#1" and "ChainStatus_#2", each valued "[Status]
                            // information".
                            validationErrorsData.Add(string.Format("ChainStatus_#{0}", errorCount), string.Format("[{0}] {1}", status.Status.ToString(), status.StatusInformation));
                            errorCount++;
                        }
                    }
                }
                if (validationErrorsData.Count > 0)
                {
                    // All collected errors are reported together as one general Exception, with
                    // the details in its Data entries.
                    Exception ex = new Exception(String.Format("Validation of the X.509 certificate \"{0}\" has failed with one or more errors. Please check the certificate status manualy. See exception data for more details.", certificate.Subject));
                    foreach (KeyValuePair<string, string> detail in validationErrorsData)
                    {
                        ex.Data.Add(detail.Key, detail.Value);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Passes if at least one signer's signature verifies against its certificate from the
        /// embedded set. If no signer verifies, or none has a matching certificate, it throws
        /// CryptographicException with the bad-signature code. ValidateCertificate throws out of
        /// the loop, so one failing certificate ends the whole check even if another signer would
        /// pass.
        /// </summary>
        internal static void VerifySignatureUsingBC(byte[] signedData, bool verifySignatureOnly)
        {
            bool signatureIsValid = false;
            Org.BouncyCastle.Cms.CmsSignedData bouncyCastleSignedData = new Org.BouncyCastle.Cms.CmsSignedData(signedData);
            Org.BouncyCastle.Cms.SignerInformationStore bouncyCastleSigners = bouncyCastleSignedData.GetSignerInfos();
            Org.BouncyCastle.X509.Store.IX509Store bouncyCastleCertificates = bouncyCastleSignedData.GetCertificates("COLLECTION");

            System.Collections.ICollection signersCollection = bouncyCastleSigners.GetSigners();
            foreach (Object signer in signersCollection)
            {
                Org.BouncyCastle.Cms.SignerInformation requestSigner = (Org.BouncyCastle.Cms.SignerInformation)signer;
                System.Collections.ICollection certificatesCollection = bouncyCastleCertificates.GetMatches(requestSigner.SignerID);
                Org.BouncyCastle.X509.X509Certificate signerCert = null;
                System.Collections.IEnumerator currentCertEnum = certificatesCollection.GetEnumerator();
                // Only the first certificate matching the signer ID is used; a signer that none
                // matches is not verified.
                if (currentCertEnum.MoveNext())
                {
                    signerCert = (Org.BouncyCastle.X509.X509Certificate)(currentCertEnum.Current);
                }
                if (signerCert == null)
                {
                    // A signer with no embedded certificate is skipped and cannot make the result
                    // valid.
                    continue;
                }
                if (!verifySignatureOnly)
                {
                    // The BouncyCastle certificate is re-encoded to DER so that the .NET chain
                    // builder can check it.
                    ValidateCertificate(new X509Certificate2(signerCert.GetEncoded()));
                }
                if (requestSigner.Verify(signerCert))
                {
                    signatureIsValid = true;
                }
            }
            if (!signatureIsValid)
            {
                throw new CryptographicException(CRYPT_ERROR_BAD_SIGNATURE);
            }
        }
        internal static byte[] GetSignedMessageContent(byte[] signedData)
        {
            byte[] msgContent = null;
            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    // Every exception from parsing the CMS data or writing its encapsulated
                    // content is wrapped below with the original as inner exception.
                    Org.BouncyCastle.Cms.CmsSignedData bouncyCastleSignedData = new Org.BouncyCastle.Cms.CmsSignedData(signedData);
                    Org.BouncyCastle.Cms.SignerInformationStore bouncyCastleSigners = bouncyCastleSignedData.GetSignerInfos();
                    bouncyCastleSignedData.SignedContent.Write(stream);
                    msgContent = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get signed content. " + ex.Message, ex);
            }
            return msgContent;
        }
        /// <summary>
        /// Returns false when the ATR and mask lengths differ. Each 'f' in the mask compares that
        /// ATR position with the next unused character of the expected ATR, so the expected value
        /// has no separators. For example, mask "ff-ff", ATR "AB-CD" and expected "ABCD" match,
        /// because the dash position is skipped. The comparison is case-sensitive. The expected ATR
        /// needs at least as many characters as the mask has 'f's.
        /// </summary>
        internal static bool DistinguishATR(string aATR, string amask, string aexpectedATR)
        {
            bool retVal = false;
            if (aATR.Length == amask.Length)
            {
                int atrIdx = 0;
                for (int idx = 0; idx < amask.Length; idx++)
                {
                    if (amask[idx] == 'f')
                    {
                        if (aATR[idx] == aexpectedATR[atrIdx])
                        {
                            atrIdx++;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            return retVal;
        }

    }
}

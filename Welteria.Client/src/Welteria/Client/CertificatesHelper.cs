using PelreTia.Security.SmartCards;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
namespace Welteria.Client
{
    /// <summary>
    /// Looks up health professional certificates in the current user's personal store or on the
    /// cards in all readers.
    /// </summary>
    internal static class CertificatesHelper
    {
        /// <summary>
        /// Gets a health professional's certificate.
        /// </summary>
        /// <param name="purpose">The certificate purpose.</param>
        /// <param name="storeType">The type of store to obtain certificate from.</param>
        /// <returns>The certificate or <c>null</c> if certificate couldn't be obtained.</returns>
        /// <exception cref="TooManyCertificatesFoundException">More than one certificates matches to given criteria.</exception>
        /// <exception cref="System.Exception">An error caused by store certificates access.</exception>
        /// <exception cref="PelreTia.Security.SmartCards.SmartCardException">A smart card has been removed or an general error caused by smart card lib exception.</exception>
        public static X509Certificate2 GetHealthProfessionalCertificate(CertificatePurpose purpose, CertificateStoreType storeType)
        {
            return GetSingleCertificate(Constants.Certificates.HealthProCertificateSubjectPattern, purpose, storeType);
        }


        /// <summary>
        /// Gets a patient's certificate, the one of the given purpose that is not a health
        /// professional's.
        /// </summary>
        /// <returns>The certificate or <c>null</c> if certificate couldn't be obtained.</returns>
        /// <exception cref="TooManyCertificatesFoundException">More than one certificates matches to given criteria.</exception>
        public static X509Certificate2 GetPatientCertificate(CertificatePurpose purpose, CertificateStoreType storeType)
        {
            return GetSingleCertificate(Constants.Certificates.PatientCertificateSubjectPattern, purpose, storeType);
        }


        private static X509Certificate2 GetSingleCertificate(string certificateSubjectPattern, CertificatePurpose purpose, CertificateStoreType storeType)
        {
            // Zero matches returns null and more than one throws, so the caller never has to
            // choose between certificates.
            X509Certificate2Collection certificates = FindSuitableCertificate(certificateSubjectPattern, purpose, storeType);
            if (certificates.Count > 1)
            {
                throw new TooManyCertificatesFoundException("More than one certificates matches to given criteria.");
            }

            if (certificates.Count == 1)
            {
                return certificates[0];
            }

            return null;
        }


        /// <summary>
        /// Finds most suitable certificate using given criteria.
        /// </summary>
        /// <param name="certificateSubjectPattern">The certificate subject pattern to match with certificate.Subject, i.e. "^.*OU=Zdravotnicky pracovnik, O=NCZI, C=SK$".</param>
        /// <param name="certificatePurpose">The certificate's purpose.</param>
        /// <param name="storeType">The type of store to look up into.</param>
        /// <returns>Collection of matching certificates.</returns>
        private static X509Certificate2Collection FindSuitableCertificate(string certificateSubjectPattern, CertificatePurpose certificatePurpose, CertificateStoreType storeType)
        {
            X509Certificate2[] allCertificates = null;
            // Only the user store and smart card types are handled. storeType must be one of them
            // for the loop below to run.
            if (CertificateStoreType.UserStore == storeType)
            {
                allCertificates = GetCertificateFromStore();
            }
            else if (CertificateStoreType.SmartCard == storeType)
            {
                allCertificates = GetCertificatesFromSmartcards();
            }

            X509Certificate2Collection foundCertificates = new X509Certificate2Collection();
            string certificateOidValue = String.Empty;
            // A purpose not listed here leaves the OID empty. No EKU value equals an empty string,
            // so nothing is found.
            switch (certificatePurpose)
            {
                case CertificatePurpose.Authentication:
                    certificateOidValue = Constants.CertificateOids.ClientAuthentication;
                    break;

                case CertificatePurpose.Signing:
                    certificateOidValue = Constants.CertificateOids.DocumentSigning;
                    break;

                case CertificatePurpose.Encryption:
                    certificateOidValue = Constants.CertificateOids.FileSystemEncryption;
                    break;
            }

            try
            {
                foreach (X509Certificate2 certificate in allCertificates)
                {
                    //Check certificate subject.
                    if (Regex.IsMatch(certificate.Subject, certificateSubjectPattern, RegexOptions.IgnoreCase))
                    {
                        //Check certificate extensions Key Usage and Enhanced Key Usage for proper purpose.
                        X509KeyUsageExtension keyUsageExtension = null;
                        // Both Key Usage and Enhanced Key Usage must be present. A certificate
                        // missing either one is skipped.
                        X509EnhancedKeyUsageExtension enhKeyUsageExtension = null;
                        // If an extension type appears twice, the last one seen is used.
                        X509ExtensionEnumerator enumerator = certificate.Extensions.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Extension currentExtension = enumerator.Current;
                            if (currentExtension is X509KeyUsageExtension)
                            {
                                keyUsageExtension = (X509KeyUsageExtension)currentExtension;
                            }
                            else if (currentExtension is X509EnhancedKeyUsageExtension)
                            {
                                enhKeyUsageExtension = (X509EnhancedKeyUsageExtension)currentExtension;
                            }
                        }

                        if (null != keyUsageExtension && null != enhKeyUsageExtension)
                        {
                            // There should be either Digital Signature or Key Encipherment key usage flag set. Non-repudiation key usage flag cannot be used, 
                            // because key with that flag cannot decrypt data.
                            if ((keyUsageExtension.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature ||
                                (keyUsageExtension.KeyUsages & X509KeyUsageFlags.KeyEncipherment) == X509KeyUsageFlags.KeyEncipherment)
                            {
                                // The certificate is added at most once, on the first EKU that
                                // equals the required OID.
                                foreach (System.Security.Cryptography.Oid keyPurpose in enhKeyUsageExtension.EnhancedKeyUsages)
                                {
                                    if (keyPurpose.Value == certificateOidValue)
                                    {
                                        foundCertificates.Add(certificate);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception exception)
            {
                throw exception;
            }



            return foundCertificates;
        }



        /// <summary>
        /// Gets certificates from user store.
        /// </summary>
        /// <returns>Certificates found in the user's personal store.</returns>
        /// <exception cref="Exception">Unable to open certificate store. Reason is reportet in inner exception.</exception>
        private static X509Certificate2[] GetCertificateFromStore()
        {
            X509Certificate2[] certificates = null;
            X509Store store = null;
            try
            {
                // Only the current user's personal store is read. Machine stores are not searched.
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Copied into an array so the certificates stay usable after the store is closed.
                certificates = new X509Certificate2[store.Certificates.Count];
                store.Certificates.CopyTo(certificates, 0);                
            }
            catch (Exception storeAccessException)
            {
                // The original error is kept as the inner exception, and its text is copied into
                // the message.
                throw new Exception(string.Format("Unable to open user certificate store. {0}", storeAccessException.Message), storeAccessException);
            }
            finally
            {
                if (null != store)
                {
                    // Closed on both success and failure.
                    store.Close();
                }
            }

            return certificates;

        }


        /// <summary>
        /// Gets certificates from all introduced smart cards.
        /// </summary>
        /// <returns>Collection of certificates / empty collection if no certificate is found.</returns>
        private static X509Certificate2[] GetCertificatesFromSmartcards()
        {
            SmartCardManager cardManager = SmartCardManager.GetManager();
            // With no card present, an empty array is returned rather than null, so the caller's
            // loop simply runs zero times.
            if (!cardManager.IsSmartcardPresent)
            {
                return new X509Certificate2[] { };
            }
            List<X509Certificate2> foundCertificates = new List<X509Certificate2>();

            string[] readers = cardManager.GetAvailableReaders();
            foreach (string readerName in readers)
            {
                // Readers without a card are skipped. Each card is disposed once its certificates
                // have been copied out.
                if (cardManager.CheckIfCardPresent(readerName))
                {
                    using (SmartCard userCard = cardManager.GetCard(readerName))
                    {
                        // A card that is not introduced contributes no certificates.
                        if (null != userCard && userCard.IsIntroduced)
                        {
                            X509Certificate2[] cardCertificates = userCard.GetAvailableCertificates();
                            foundCertificates.AddRange(cardCertificates);
                        }
                    }
                }
            }

            // Certificates from all cards are merged. Two cards holding matching certificates
            // therefore produce the too-many-certificates error in
            // GetHealthProfessionalCertificate.
            return foundCertificates.ToArray();
        }
    }
}

using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Welteria.Client;
using Welteria.Common;
using eHealth.Security.Esid;
using System.IdentityModel.Tokens;

namespace TestProject1
{
    /// <summary>
    /// Welteria.Client's crypto controller with its own configuration, on the smart card stand-in.
    /// </summary>
    [TestClass]
    public class WelteriaClientTests
    {
        static string Container(string name)
        {
            return Path.Combine(SmartCardsTests.ReaderFolder(SmartCardsTests.PinPadReader), "card", "containers", name + ".der");
        }

        /// <summary>
        /// The NZIS certificates file that the configuration names, listing the card's encryption
        /// certificate, so that what is encrypted for NZIS or the ESID the card can decrypt.
        /// </summary>
        [ClassInitialize]
        public static void WriteNzisCertificates(TestContext context)
        {
            string certificate = Convert.ToBase64String(File.ReadAllBytes(Container("encryption")));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NzisServicesCertificates.xml"),
                "<NzisServicesCertificates><Certificate purpose=\"NzisBaseServices\">" + certificate + "</Certificate>"
                + "<Certificate purpose=\"EsidEncryption\">" + certificate + "</Certificate></NzisServicesCertificates>");
        }

        [TestMethod]
        public void SignsByHealthProfessional()
        {
            var data = Encoding.UTF8.GetBytes("signed by the health professional");
            var signed = new SignedCms();
            signed.Decode(new EhealthCryptoController().SignByHealthProfessional(data));
            signed.CheckSignature(true);
            CollectionAssert.AreEqual(data, signed.ContentInfo.Content);
            Assert.AreEqual(new X509Certificate2(Container("signing")).Thumbprint, signed.SignerInfos[0].Certificate.Thumbprint);
        }

        [TestMethod]
        public void EncryptsForNzisAndDecryptsForHealthProfessional()
        {
            var controller = new EhealthCryptoController();
            var data = Encoding.UTF8.GetBytes("for NZIS");
            var encrypted = controller.EncryptForNzis(data);
            CollectionAssert.AreNotEqual(data, encrypted);
            CollectionAssert.AreEqual(data, controller.DecryptDataForHealthProfessional(encrypted));
            var byKeyIdentifier = new EnvelopedCms(new ContentInfo(data));
            byKeyIdentifier.Encrypt(new CmsRecipient(SubjectIdentifierType.SubjectKeyIdentifier, new X509Certificate2(Container("encryption"))));
            CollectionAssert.AreEqual(data, controller.DecryptDataForHealthProfessional(byKeyIdentifier.Encode()));
        }

        [TestMethod]
        public void GetsHealthProfessionalIdentifier()
        {
            Assert.AreEqual("HPRO-000000001", new EhealthCryptoController().GetHealthProfessionalIdentifier());
            var serialNumberNotFirst = new X509Certificate2(Pki("untrusted.crt"));
            Assert.AreEqual("HPRO-000000002", typeof(EhealthCryptoController).GetMethod("ExtractHealthProfessionalIdentifierFromCertificate", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new EhealthCryptoController(), new object[] { serialNumberNotFirst }));
        }
    
        /// <summary>
        /// A token as the STS client builds it from the issued SAML token.
        /// </summary>
        static WelteriaAuthenticationToken Token()
        {
            var document = new XmlDocument();
            document.LoadXml("<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"assertion-1\"/>");
            var issued = new GenericXmlSecurityToken(document.DocumentElement, null, DateTime.UtcNow, DateTime.UtcNow.AddHours(1), null, null, null);
            return new WelteriaAuthenticationToken(issued, new AuthenticationCertificateInfo("thumbprint", SmartCardsTests.PinPadReader, SmartCardsTests.CardAtr), "assertion-1", null);
        }

        const string EhtalkMessage = "<eHtalkMessage xmlns=\"http://eHealth.gov.sk/eHtalkMessage\"><Body><Data><EHR_EXTRACT xmlns=\"CEN/13606/RM\">"
            + "<all_compositions><rc_id><root>1.3.158.00165387.100.10.90</root><extension>composition-1</extension></rc_id><synthesised>false</synthesised></all_compositions>"
            + "</EHR_EXTRACT></Data></Body></eHtalkMessage>";

        [TestMethod]
        public void CreatesEsidAndExtractsPatientIdentifier()
        {
            var controller = new EhealthCryptoController();
            string esid = controller.CreateEsid("1234567890", Token(), EhtalkMessage);
            AssertExtractsPatientIdentifier(controller, esid);
        }

        /// <summary>
        /// The ESID gives back the identifier, the eHtalkMessage's one composition and a good signature.
        /// </summary>
        static void AssertExtractsPatientIdentifier(EhealthCryptoController controller, string esid)
        {
            string identifier;
            CompositionHashCollection hashes;
            EsidSignatureStatus status;
            controller.ExtractPatientIdentifierFromEsid(esid, out identifier, out hashes, out status);
            Assert.AreEqual("1234567890", identifier);
            Assert.AreEqual(1, hashes.Count);
            Assert.AreEqual(EsidSignatureStatus.OK, status);
        }
    
        /// <summary>
        /// ProtectedValue's padding, around a value that ends in a zero byte (Mono has no
        /// ProtectedMemory for the rest).
        /// </summary>
        [TestMethod]
        public void ProtectedValuePaddingKeepsTrailingZero()
        {
            Func<string, byte[], byte[]> call = (name, data) => (byte[])typeof(ProtectedValue).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { data });
            var value = new byte[] { 1, 0 };
            CollectionAssert.AreEqual(value, call("UnwrapData", call("WrapData", value)));
        }

        [TestMethod]
        public void SignsXmlDocumentByHealthProfessional()
        {
            var controller = new EhealthCryptoController();
            var signer = new X509Certificate2(Container("signing"));
            foreach (string signedXml in new[] { controller.SignXmlDocumentByHealthProfessional("<document><item>1</item></document>"),
#pragma warning disable 618
                controller.SignXmlDocumentByHealthProfessional("<document><item>1</item></document>", FindCardCertificate("signing")) })
#pragma warning restore 618
            {
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(signedXml);
                var signature = new SignedXml(document);
                signature.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                Assert.IsTrue(signature.CheckSignature(signer, true));
            }
        }

        static X509Certificate2 FindCardCertificate(string container)
        {
            string thumbprint = new X509Certificate2(Container(container)).Thumbprint;
            using (var card = PelreTia.Security.SmartCards.SmartCardManager.GetManager().GetCard(SmartCardsTests.PinPadReader))
                return Array.Find(card.GetAvailableCertificates(), certificate => certificate.Thumbprint == thumbprint);
        }

        [TestMethod]
        public void FailsWithoutCardAndForForeignRecipient()
        {
            var controller = new EhealthCryptoController();
            var encrypted = controller.EncryptForNzis(new byte[] { 1 });
            var foreign = new System.Security.Cryptography.Pkcs.EnvelopedCms(new ContentInfo(new byte[] { 1 }));
            foreign.Encrypt(new CmsRecipient(new X509Certificate2(Container("signing"))));
            Assert.ThrowsException<System.Security.Cryptography.CryptographicException>(() => controller.DecryptDataForHealthProfessional(foreign.Encode()));
            SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, false);
            try
            {
                Assert.ThrowsException<PelreTia.Security.SmartCards.SmartCardNotPresentException>(() => controller.DecryptDataForHealthProfessional(encrypted));
                Assert.ThrowsException<PelreTia.Security.SmartCards.SmartCardNotPresentException>(() => controller.SignByHealthProfessional(new byte[] { 1 }));
            }
            finally
            {
                SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, true);
            }
            string away = SmartCardsTests.ReadersRoot + ".away";
            Directory.Move(SmartCardsTests.ReadersRoot, away);
            try
            {
                var manager = PelreTia.Security.SmartCards.SmartCardManager.GetManager();
                SmartCardsTests.WaitUntil(() => !manager.IsSmartcardReaderPresent);
                Assert.ThrowsException<PelreTia.Security.SmartCards.NoSmartcardReadersException>(() => controller.SignByHealthProfessional(new byte[] { 1 }));
            }
            finally
            {
                Directory.Move(away, SmartCardsTests.ReadersRoot);
                var manager = PelreTia.Security.SmartCards.SmartCardManager.GetManager();
                SmartCardsTests.WaitUntil(() => manager.IsSmartcardPresent);
            }
        }
    
        [TestMethod]
        public void CreatesEsidByCertificateAndExtractsIt()
        {
            var controller = new EhealthCryptoController();
            string esid = controller.CreateEsidByCertificate("1234567890", Token(), EhtalkMessage, FindCardCertificate("signing"));
            AssertExtractsPatientIdentifier(controller, esid);
        }

        /// <summary>
        /// A good signature by a signer that no trusted CA issued is reported, not thrown; a
        /// signature whose signer certificate is missing is a bad signature.
        /// </summary>
        [TestMethod]
        public void EsidOfUntrustedSignerExtractsAsUnableToVerifySigner()
        {
            var controller = new EhealthCryptoController();
            var untrusted = new X509Certificate2(Pki("untrusted.pfx"), "stub", X509KeyStorageFlags.Exportable);
            string identifier;
            CompositionHashCollection hashes;
            EsidSignatureStatus status;
            controller.ExtractPatientIdentifierFromEsid(controller.CreateEsidByCertificate("1234567890", Token(), EhtalkMessage, untrusted), out identifier, out hashes, out status);
            Assert.AreEqual("1234567890", identifier);
            Assert.AreEqual(EsidSignatureStatus.UnableToVerifySigner, status);

            var withoutCertificate = new SignedCms(new ContentInfo(new byte[] { 1 }));
            withoutCertificate.ComputeSignature(new CmsSigner(untrusted) { IncludeOption = X509IncludeOption.None });
            Assert.AreEqual(unchecked((int)0x80090006), Assert.ThrowsException<System.Security.Cryptography.CryptographicException>(() => Helper.VerifySignatureUsingBC(withoutCertificate.Encode(), true)).HResult);
        }

        /// <summary>
        /// The token is registered as GetSamlTokenForHealthProfessional registers the STS's token.
        /// </summary>
        [TestMethod]
        public void TokenRelationshipToCardEndsWhenCardIsTakenOut()
        {
            var controller = new EhealthCryptoController();
            var token = Token();
            AssertTokenRelationshipEndsWhenCardIsTakenOut(controller, token, () => controller.IsTokenRelationshipToSmartCardValid(token));
        }

        /// <summary>
        /// Either controller: the token is registered through its SetIssuedTokenValidity, then the
        /// card is taken out and put back.
        /// </summary>
        internal static void AssertTokenRelationshipEndsWhenCardIsTakenOut(object controller, SecurityToken token, Func<bool> isValid)
        {
            Assert.IsFalse(isValid());
            controller.GetType().GetMethod("SetIssuedTokenValidity", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, new object[] { token });
            Assert.IsTrue(isValid());
            SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, false);
            SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, true);
            SmartCardsTests.WaitUntil(() => !isValid());
            Assert.IsFalse(isValid());
        }

        /// <summary>
        /// The token and the patient data requests are built and reach the STS channel, which
        /// Mono's WCF cannot open (README).
        /// </summary>
        [TestMethod]
        public void TokenAndPatientDataRequestsReachTheStsChannel()
        {
            var controller = new EhealthCryptoController();
            var tokenFailure = Assert.ThrowsException<RequestedOperationFailedException>(() => controller.GetSamlTokenForHealthProfessional("https://localhost:8443/target"));
            StringAssert.Contains(tokenFailure.InnerException.Message, "IRequestSessionChannel is not supported");
            var dataFailure = Assert.ThrowsException<RequestedOperationFailedException>(() => controller.GetPatientData(PatientData.JruzIdentifier));
            StringAssert.Contains(dataFailure.Message, "IRequestSessionChannel is not supported");
        }

        const string UseUserStoreKey = "ehealth.welteria.cryptoController.useCertificatesFromUserStore";

        /// <summary>
        /// Changes a setting of the host configuration, which a new controller reads; null removes it.
        /// </summary>
        internal static void SetHostSetting(string key, string value)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove(key);
            if (value != null)
                configuration.AppSettings.Settings.Add(key, value);
            configuration.Save();
        }

        static string Pki(string file)
        {
            return Path.Combine(Path.GetDirectoryName(SmartCardsTests.ReadersRoot), "pki", file);
        }

        [TestMethod]
        public void UsesCertificatesFromUserStore()
        {
            var data = Encoding.UTF8.GetBytes("signed from the user store");
            var names = new[] { "authentication", "signing", "encryption", "signing2" };
            SetHostSetting(UseUserStoreKey, "true");
            SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, false);
            try
            {
                Assert.ThrowsException<CertificateNotFoundException>(() => new EhealthCryptoController().SignByHealthProfessional(data));
                for (int i = 0; i < 3; i++)
                {
                    using (var certmgr = Process.Start(new ProcessStartInfo("certmgr", "-add -c -p stub My \"" + Pki(names[i] + ".pfx") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                    {
                        certmgr.StandardOutput.ReadToEnd();
                        certmgr.WaitForExit();
                        Assert.AreEqual(0, certmgr.ExitCode);
                    }
                }
                var controller = new EhealthCryptoController();
                var signed = new SignedCms();
                signed.Decode(controller.SignByHealthProfessional(data));
                signed.CheckSignature(true);
                Assert.AreEqual(new X509Certificate2(Pki("signing.crt")).Thumbprint, signed.SignerInfos[0].Certificate.Thumbprint);
                CollectionAssert.AreEqual(data, controller.DecryptDataForHealthProfessional(controller.EncryptForNzis(data)));

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(new X509Certificate2(Pki("signing2.crt")));
                }
                Assert.ThrowsException<TooManyCertificatesFoundException>(() => controller.SignByHealthProfessional(data));
            }
            finally
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (string name in names)
                        store.Remove(new X509Certificate2(Pki(name + ".crt")));
                }
                SetHostSetting(UseUserStoreKey, "false");
                SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, true);
            }
        }

        [TestMethod]
        public void RejectsOversizedEsidAndMissingConfigurationKey()
        {
            string identifier;
            CompositionHashCollection hashes;
            EsidSignatureStatus status;
            Assert.ThrowsException<ArgumentException>(() => new EhealthCryptoController().ExtractPatientIdentifierFromEsid(new string('A', 11000), out identifier, out hashes, out status));
            const string key = "ehealth.welteria.cryptoController.nzisServicesCertificatesFile";
            SetHostSetting(key, null);
            try
            {
                Assert.IsInstanceOfType(Assert.ThrowsException<Exception>(() => new EhealthCryptoController()).InnerException, typeof(ConfigurationException));
            }
            finally
            {
                SetHostSetting(key, "NzisServicesCertificates.xml");
            }
        }

        /// <summary>
        /// GetPatientData's prompt for a challenge response, on the PIN-pad reader with the eID card.
        /// </summary>
        [TestMethod]
        public void PromptShowsChallengeOnPinPadReaderAndReadsKey()
        {
            string display = Path.Combine(SmartCardsTests.ReaderFolder(SmartCardsTests.PinPadReader), "display");
            File.Delete(display);
            File.WriteAllText(Path.Combine(SmartCardsTests.ReaderFolder(SmartCardsTests.PinPadReader), "keys"), "4");
            Assert.AreEqual("4", new PromptForResponse(1).GetResponse("Press 4 to agree"));
            Assert.AreEqual("0 0 Press 4 to agree", File.ReadAllLines(display)[0]);
            Assert.AreEqual("1 0", File.ReadAllText(Path.Combine(SmartCardsTests.ReaderFolder(SmartCardsTests.PinPadReader), "cursor")), "a full last line puts the cursor on the next row");
            Assert.ThrowsException<TimeoutException>(() => new PromptForResponse(1).GetResponse("Press 4"));
            Assert.ThrowsException<IncorrectChallengeFormatException>(() => new PromptForResponse(1).GetResponse("A challenge line that is too long"));
        }
    }
}

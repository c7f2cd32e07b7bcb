using System;
using System.IO;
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
        }

        [TestMethod]
        public void GetsHealthProfessionalIdentifier()
        {
            Assert.AreEqual("HPRO-000000001", new EhealthCryptoController().GetHealthProfessionalIdentifier());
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
            string identifier;
            CompositionHashCollection hashes;
            EsidSignatureStatus status;
            controller.ExtractPatientIdentifierFromEsid(esid, out identifier, out hashes, out status);
            Assert.AreEqual("1234567890", identifier);
            Assert.AreEqual(1, hashes.Count);
            Assert.AreEqual(EsidSignatureStatus.OK, status);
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
        }
    }
}

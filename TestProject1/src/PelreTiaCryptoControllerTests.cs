using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using PelreTia.Ehealth.CryptoController;
using Welteria.Services.Contracts;

namespace TestProject1
{
    /// <summary>
    /// The COM+ crypto controller with the configuration beside its assembly, on the smart card
    /// stand-in. The tests do COM+'s part, the activation before the calls: Mono's
    /// ServicedComponent.Activate is not implemented, so they run what the controller's Activate
    /// runs after it, InitializeComponent.
    /// </summary>
    [TestClass]
    public class PelreTiaCryptoControllerTests
    {
        [ClassInitialize]
        public static void WriteNzisCertificates(TestContext context)
        {
            WelteriaClientTests.WriteNzisCertificates(context);
        }

        static EhealthCryptoController Activated()
        {
            var controller = new EhealthCryptoController();
            try
            {
                typeof(EhealthCryptoController).GetMethod("InitializeComponent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            return controller;
        }

        static X509Certificate2 CardCertificate(string container)
        {
            return new X509Certificate2(Path.Combine(SmartCardsTests.ReaderFolder(SmartCardsTests.PinPadReader), "card", "containers", container + ".der"));
        }

        /// <summary>
        /// A token as the STS client builds it from the issued SAML token.
        /// </summary>
        static WelteriaAuthenticationToken Token()
        {
            var document = new XmlDocument();
            document.LoadXml("<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"assertion-2\"/>");
            var issued = new GenericXmlSecurityToken(document.DocumentElement, null, DateTime.UtcNow, DateTime.UtcNow.AddHours(1), null, null, null);
            return new WelteriaAuthenticationToken(issued, new AuthenticationCertificateInfo(SmartCardsTests.PinPadReader), "assertion-2");
        }

        [TestMethod]
        public void SignsDetachedByHealthProfessional()
        {
            var data = Encoding.UTF8.GetBytes("signed by the COM+ controller");
            var signed = new SignedCms(new ContentInfo(data), true);
            signed.Decode(Activated().SignByHealthProfessional(data));
            signed.CheckSignature(true);
            Assert.AreEqual(CardCertificate("signing").Thumbprint, signed.SignerInfos[0].Certificate.Thumbprint);
        }

        [TestMethod]
        public void SignsXmlDocumentByHealthProfessional()
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Activated().SignXmlDocumentByHealthProfessional("<document><item>2</item></document>"));
            var signature = new SignedXml(document);
            signature.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.IsTrue(signature.CheckSignature(CardCertificate("signing"), true));
        }

        [TestMethod]
        public void EncryptsForNzis()
        {
            var data = Encoding.UTF8.GetBytes("for NZIS from COM+");
            CollectionAssert.AreEqual(data, new Welteria.Client.EhealthCryptoController().DecryptDataForHealthProfessional(Activated().EncryptForNzis(data)));
        }

        [TestMethod]
        public void CreatesSeidAndExtractsPatientIdentifier()
        {
            var controller = Activated();
            Assert.AreEqual("1234567890", controller.ExtractPatientIdentifierFromSeid(controller.CreateSeid("1234567890", Token())));
        }

        /// <summary>
        /// The token is registered as GetSamlTokenForHealthProfessional registers the STS's token.
        /// </summary>
        [TestMethod]
        public void TokenRelationshipToCardEndsWhenCardIsTakenOut()
        {
            var token = Token();
            // Checked on a new activation each time, as COM+ deactivates the controller after a call.
            WelteriaClientTests.AssertTokenRelationshipEndsWhenCardIsTakenOut(Activated(), token, () => Activated().IsTokenRelationshipToSmartCardValid(token));
        }

        [TestMethod]
        public void FailsWithoutCardOrConfigurationFile()
        {
            var controller = Activated();
            SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, false);
            try
            {
                Assert.ThrowsException<PelreTia.Security.SmartCards.SmartCardNotPresentException>(() => controller.GetSamlTokenForHealthProfessional("service1"));
                Assert.ThrowsException<Welteria.Client.CertificateNotFoundException>(() => controller.SignByHealthProfessional(new byte[] { 1 }));
            }
            finally
            {
                SmartCardsTests.MoveCard(SmartCardsTests.PinPadReader, true);
            }
            string config = typeof(EhealthCryptoController).Assembly.Location + ".config";
            File.Move(config, config + ".away");
            try
            {
                Assert.ThrowsException<FileNotFoundException>(() => Activated());
            }
            finally
            {
                File.Move(config + ".away", config);
            }
        }

        /// <summary>
        /// eHealthDLL and the presence confirmation set the factory's credentials, then make the channel.
        /// </summary>
        [TestMethod]
        public void IssuedTokenChannelKeepsFactoryCredentials()
        {
            var factory = new ChannelFactory<IPatientPresenceConfirmationService>(new BasicHttpBinding(), new EndpointAddress("http://localhost/presence"));
            factory.Credentials.ServiceCertificate.Authentication.TrustedStoreLocation = StoreLocation.LocalMachine;
            var token = Token();
            PelreTia.Ehealth.CryptoController.IdentityModel.IdentityModelExtensions.CreateChannelWithIssuedToken(factory, token);
            Assert.AreEqual(StoreLocation.LocalMachine, factory.Credentials.ServiceCertificate.Authentication.TrustedStoreLocation);
            Assert.AreSame(token, factory.Credentials.CreateSecurityTokenManager().CreateSecurityTokenProvider(new SecurityTokenRequirement()).GetToken(TimeSpan.Zero));
        }

        [TestMethod]
        public void RejectsSeidWithTwoSignersOrWithoutDescription()
        {
            var controller = Activated();
            var seid = new SignedCms();
            seid.Decode(Convert.FromBase64String(controller.CreateSeid("1234567890", Token())));
            var signer = Array.Find(PelreTia.Security.SmartCards.SmartCardManager.GetManager().GetCard(SmartCardsTests.PinPadReader).GetAvailableCertificates(),
                certificate => certificate.Thumbprint == CardCertificate("signing").Thumbprint);
            var undescribed = new SignedCms(seid.ContentInfo);
            undescribed.ComputeSignature(new CmsSigner(signer), false);
            seid.ComputeSignature(new CmsSigner(signer), false);

            var twoSigners = Assert.ThrowsException<Exception>(() => controller.ExtractPatientIdentifierFromSeid(Convert.ToBase64String(seid.Encode())));
            Assert.IsInstanceOfType(twoSigners.InnerException, typeof(ArgumentException));
            var noDescription = Assert.ThrowsException<Exception>(() => controller.ExtractPatientIdentifierFromSeid(Convert.ToBase64String(undescribed.Encode())));
            Assert.IsInstanceOfType(noDescription.InnerException, typeof(NullReferenceException));
        }
    }
}

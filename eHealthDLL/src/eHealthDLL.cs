using System;
using System.IO;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;
using PelreTia.Ehealth.CryptoController;
using PelreTia.Ehealth.CryptoController.IdentityModel;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace eHealth.DLL
{
    public class eHealthDLL
    {
        private static string _syncServiceAddress =
            "http://sync-host.test-env.example/esb.syncserviceext/syncservice.svc";

        private static string _prefixIDZdravZaznamu = "TEST1";

        /// <summary>
        /// Deserializuje vstupne XML na spravu eHtalkMessage
        /// </summary>
        /// <param name="inputXml">citac vstupneho XML</param>
        /// <returns>Vrati deserializovanu spravu</returns>
        private static eHtalkMessage PrepareEHtalkMessage(XmlNodeReader inputXml)
        {
            var serializer = new XmlSerializer(typeof (eHtalkMessage));

            // Malformed or wrongly rooted XML throws InvalidOperationException.
            return (eHtalkMessage) serializer.Deserialize(inputXml);
        }

        //Generovanie ID zaznamu, ak generujeme novy zaznam. Musi to obsahovat prefix. Bez prefixu je toto id  nevalidne
        private static string GenId()
        {
            //Aktualny timestamp, zistime pocet milisekund, od pevne definovaneho datumu
            var timestampId = (Convert.ToInt64((DateTime.Now - new DateTime(2012, 3, 1)).TotalMilliseconds)).ToString();
            var checkSum = 1;
            // Padding to 15 digits keeps the fixed indices 5 to 14 valid while the elapsed
            // milliseconds still have fewer digits.
            timestampId = timestampId.PadLeft(15, '0');

            //suucet cislic, ktore maju nepárny index (V cislovani zacinjame od 0, takze idu vlastne vsetky nepárne cislice.)
            var prvaSucastCifra = (((timestampId[5] - '0') + (timestampId[7] - '0') + (timestampId[9] - '0') +
                                    (timestampId[11] - '0') + (timestampId[13] - '0')));

            //suucet cislic, ktore maju párny index (V cislovani zacinjame od 0, takze idu vlastne vsetky párny cislice.)
            var druhaSucastCifra = (((timestampId[6] - '0') + (timestampId[8] - '0') + (timestampId[10] - '0') +
                                     (timestampId[12] - '0') + (timestampId[14] - '0')))*2;

            // The check digit is the last digit of (odd-position sum + 2 × even-position sum) × 9.
            // For "000000000012345" the odd positions give 0+0+0+2+4=6 and the even positions
            // 0+0+1+3+5=9, doubled to 18. Then (6+18)×9=216, so the check digit is 6.
            var pomocnaPremennaNaCheckSum = Convert.ToString((prvaSucastCifra + druhaSucastCifra)*9);
            checkSum =
                Convert.ToInt32(
                    pomocnaPremennaNaCheckSum.Substring(pomocnaPremennaNaCheckSum.Length - 1, 1));
            return _prefixIDZdravZaznamu + timestampId + Convert.ToString(checkSum);
           
        }

        /// <summary>
        /// Metoda, ktora sluzi na posielanie a prijimanie dat zo serveru eHealth.
        /// </summary>
        /// <param name="request">Request je vstupny XML pripraveny v XML formate. Hodnoty su nahrane v atributoch.</param>
        /// <param name="className">Nazov triedy (nepouziva sa)</param>
        /// <param name="xpath">Cesta, na ktorej sa ma premenit hodnota na nastaveniaA.SeidZp (V tomto XML elemente sa zanastavi prepisana hodnota, ktora je v nami vygenerovana)</param>
        /// <returns>Vrati XML response do klienta (WS)</returns>
        public static string CallService(string request, string className, string xpath)
        {
            var ceps = new EhealthCryptoController();
            var issuedTokenHealthProfessional = ceps.GetSamlTokenForHealthProfessional("service1");
            // Message security with no security-context session means every call carries the
            // issued token itself.
            var binding = new WS2007FederationHttpBinding(WSFederationHttpSecurityMode.Message);
            binding.Security.Message.EstablishSecurityContext = false;
            binding.Security.Message.NegotiateServiceCredential = true;
            var reg = new System.Text.RegularExpressions.Regex(@"http://([\w\d-_]+).");
            string ehService =
                reg.Match(new Uri(_syncServiceAddress).AbsoluteUri).Groups[1].Captures[0].
                    Value;

            var factory = new ChannelFactory<IeHealthSyncService>(binding,
                                                                  new EndpointAddress(
                                                                      new Uri(
                                                                          _syncServiceAddress
                                                                          ),
                                                                      new DnsEndpointIdentity(ehService)));
            // Turn off InteractiveSupport
            factory.Credentials.SupportInteractive = false;
            // Use this when service certificate hasn't entry in Trusted People store
            factory.Credentials.ServiceCertificate.Authentication.RevocationMode =
                System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

            var xml = new XmlDocument();
            xml.LoadXml(request);

            //Spracovanie xmlDoc
            if (!string.IsNullOrEmpty(xpath)) //Ak je zadana path, tak prepisujeme seid a rc_id
            {
                //Pridanie namespace manager-a
                var nsmgr = new XmlNamespaceManager(xml.NameTable);
                nsmgr.AddNamespace("alok", "http://eHealth.gov.sk/Allocation/v1");
                nsmgr.AddNamespace("EH", "http://eHealth.gov.sk/eHtalkMessage");
                nsmgr.AddNamespace("CEN", "CEN/13606/RM");
                //Generovanie seid zp. Prepisanie seidu z xml
                var seidZp = ceps.CreateSeid("00000000018", issuedTokenHealthProfessional);
                // Only an element match is rewritten. An XPath selecting an attribute or text node
                // gives null here, and the seid is then silently not set.
                var xmlSeid = xml.SelectSingleNode(xpath, nsmgr) as XmlElement;
                if (xmlSeid != null)
                {
                    xmlSeid.InnerText = seidZp;
                }
                //Ak existuje element rc_id/extension, tak ho prepiseme nami vygenerovanym ID zaznamu
                if (
                    xml.SelectSingleNode(
                        "/EH:eHtalkMessage/EH:Body/EH:Data/CEN:EHR_EXTRACT/CEN:all_compositions/CEN:content/CEN:rc_id/CEN:extension",
                        nsmgr) != null)
                {
                    xml.SelectSingleNode(
                        "/EH:eHtalkMessage/EH:Body/EH:Data/CEN:EHR_EXTRACT/CEN:all_compositions/CEN:content/CEN:rc_id/CEN:extension",
                        nsmgr).InnerText = GenId();
                }
            }
            Console.Out.WriteLine("--- REQUEST START ---");
            Console.Out.WriteLine(xml.OuterXml);
            Console.Out.WriteLine("--- REQUEST END ---");
            // Deserializing from the edited document, not from the original string, is what makes
            // the new seid and record ID part of the sent message.
            var nodeReader = new XmlNodeReader(xml);
            var finalMessage = PrepareEHtalkMessage(nodeReader);

            // The channel carries the same issued token that was used to create the seid, so both
            // come from one health-professional identity.
            IeHealthSyncService proxy =
                IdentityModelExtensions.CreateChannelWithIssuedToken
                    <IeHealthSyncService>(factory, issuedTokenHealthProfessional);
            var fm = proxy.GetData(finalMessage);

            var formatter = new XmlSerializer(typeof (eHtalkMessage));
            var stringwriter = new StringWriter();
            formatter.Serialize(stringwriter, fm);

            Console.Out.WriteLine("--- RESULT START ---");
            Console.Out.WriteLine(stringwriter);
            Console.Out.WriteLine("--- RESULT END ---");

            // These asserts throw AssertFailedException when the reply is missing or its code is
            // not "0". The COM wrapper catches that exception and returns its message text, which
            // is the reply's Message on a non-zero code.
            Assert.IsNotNull(fm);
            Assert.IsNotNull(fm.Body);
            Assert.IsNotNull(fm.Body.Result);
            Assert.IsTrue(fm.Body.Result.Code == "0", fm.Body.Result.Message);
            return stringwriter.ToString();
        }

        /// <summary>
        /// COM clients bind to this GUID, so changing it breaks registered callers.
        /// </summary>
        [System.Runtime.InteropServices.Guid("72C726AF-6712-4EAE-BCB1-5E235F5D9609")]
        public class IICallEhealthService: eHealthDLL.ICallEhealthService
        {
            /// <summary>
            /// Metoda, ktora sluzi na posielanie a prijimanie dat zo serveru eHealth.
            /// </summary>
            /// <param name="request">Request je vstupny XML pripraveny v XML formate. Hodnoty su nahrane v atributoch.</param>
            /// <param name="className">Nazov triedy (nepouziva sa)</param>
            /// <param name="xpath">Cesta, na ktorej sa ma premenit hodnota na nastaveniaA.SeidZp (V tomto XML elemente sa zanastavi prepisana hodnota, ktora je v nami vygenerovana)</param>
            /// <returns>Vrati XML response do klienta (WS)</returns>
            public string CallEhealthService(string request, string className, string xpath)
            {
                // COM callers never receive an exception. On any failure they get the exception
                // message as the returned string, so they cannot tell it from a reply by type
                // alone.
                try
                {
                    return CallService(request, className, xpath);
                }
                catch (Exception e)
                {
                     // The relative path resolves against the host process's working directory.
                     // The file is overwritten on each failure, so only the last error is kept.
                     var swr = new StreamWriter("error.txt");
                    swr.Write(e.Message);
                    swr.Write(e.Source);
                    swr.Write(e.InnerException);
                    swr.Write(e.StackTrace);
                    swr.Close();
                    return e.Message;
                }
                
            }
        }

        /// <summary>
        /// The interface GUID is part of the COM contract and must stay stable along with the
        /// method signature.
        /// </summary>
        [System.Runtime.InteropServices.Guid("10E803EB-1C2D-4855-9A19-9774909594B5")]
        public interface ICallEhealthService
        {
            string CallEhealthService(string request, string className, string xpath);
        }

    }

    /// <summary>
    /// The root and type namespaces must match what the service sends and expects. A mismatch
    /// deserializes to a message with null parts instead of failing.
    /// </summary>
    [Serializable, XmlRoot(Namespace = "http://eHealth.gov.sk/eHtalkMessage", IsNullable = false),
     XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessage
    {
        public eHtalkMessageBody Body { get; set; }

        public string EnvelopeVersion { get; set; }

        public eHtalkMessageHeader Header { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageBody
    {
        public eHtalkMessageBodyData Data { get; set; }

        public eHtalkMessageBodyResult Result { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageBodyData
    {
        /// <summary>
        /// Body data is kept as raw elements, so the clinical content passes through without a
        /// typed model.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageBodyResult
    {
        public string Code { get; set; }

        public eHtalkMessageBodyResultDetails Details { get; set; }

        public string Message { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageBodyResultDetails
    {
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageHeader
    {
        public eHtalkMessageHeaderMessageInfo MessageInfo { get; set; }

        public eHtalkMessageHeaderSenderInfo SenderInfo { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageHeaderMessageInfo
    {
        public string BusinessID { get; set; }

        public string Class { get; set; }

        public string CorrelationID { get; set; }

        public string ChannelInfoReply { get; set; }

        public string MessageID { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageHeaderSenderInfo
    {
        public eHtalkMessageHeaderSenderInfoSecurityToken SecurityToken { get; set; }

        public UserContext UserContext { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/eHtalkMessage")]
    public class eHtalkMessageHeaderSenderInfoSecurityToken
    {
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// UserContext lives in the Common namespace, not the message namespace, and needs its own
    /// namespace to serialize correctly.
    /// </summary>
    [Serializable, XmlType(Namespace = "http://eHealth.gov.sk/Common/v1")]
    public class UserContext
    {
        public UserContextIdentifikatorOUPZS IdentifikatorOUPZS { get; set; }

        public UserContextSpecialization Specialization { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/Common/v1")]
    public class UserContextIdentifikatorOUPZS
    {
        public string extension { get; set; }

        public string rootOID { get; set; }
    }

    [Serializable, XmlType(AnonymousType = true, Namespace = "http://eHealth.gov.sk/Common/v1")]
    public class UserContextSpecialization
    {
        public string codeValue { get; set; }

        public string codingSchemeOID { get; set; }

        public string codingSchemeVersion { get; set; }
    }

    /// <summary>
    /// ConfigurationName, Action and ReplyAction must match the service's contract, or the service
    /// will not dispatch the call.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://eHealth.gov.sk/eHtalk",
        ConfigurationName = "IeHealthSyncService")]
    internal interface IeHealthSyncService
    {
        /// <summary>
        /// XmlSerializer formatting is required because the message types are shaped by
        /// XmlSerializer attributes rather than by data contracts.
        /// </summary>
        [System.ServiceModel.XmlSerializerFormatAttribute(),
         System.ServiceModel.OperationContractAttribute(
             Action = "http://eHealth.gov.sk/sync/eHtalk/IeHealthService/Receive",
             ReplyAction = "http://eHealth.gov.sk/sync/eHtalk/IeHealthService/ReceiveResponse")]
        eHtalkMessage GetData(eHtalkMessage value);
    }
}

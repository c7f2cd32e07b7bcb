using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using eHealth.Security.Esid;
using Welteria.Client;

namespace Examples
{
    /// <summary>
    /// Welteria.Client's crypto controller: signs a file and an XML file, encrypts a file for NZIS and
    /// decrypts it, creates an ESID for an identifier and an eHtalkMessage file with a signer's PFX,
    /// and extracts it again.
    /// Arguments: file, XML file, patient identifier, eHtalkMessage file, signer PFX, PFX password.
    /// </summary>
    static class WelteriaClientExample
    {
        public static void Run(string[] args)
        {
            var controller = new EhealthCryptoController();
            byte[] data = File.ReadAllBytes(args[0]);

            Console.WriteLine("signature (CMS, base64): " + Convert.ToBase64String(controller.SignByHealthProfessional(data)));
            Console.WriteLine("signed XML: " + controller.SignXmlDocumentByHealthProfessional(File.ReadAllText(args[1])));

            byte[] encrypted = controller.EncryptForNzis(data);
            Console.WriteLine("encrypted for NZIS: " + encrypted.Length + " bytes");
            Console.WriteLine("decrypted: " + Encoding.UTF8.GetString(controller.DecryptDataForHealthProfessional(encrypted)));

            string esid = controller.CreateEsidByCertificate(args[2], null, File.ReadAllText(args[3]), new X509Certificate2(args[4], args[5]));
            Console.WriteLine("ESID: " + esid);
            string identifier;
            CompositionHashCollection hashes;
            EsidSignatureStatus status;
            controller.ExtractPatientIdentifierFromEsid(esid, out identifier, out hashes, out status);
            Console.WriteLine("ESID identifier: " + identifier + ", compositions: " + hashes.Count + ", signature: " + status);
        }
    }
}

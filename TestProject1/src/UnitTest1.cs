/*
 * MSTest cases that each read an XML request template from disk, put two fresh GUIDs into its
 * %guid1 and %guid2 placeholders, and send the text through eHealthDLL.CallService under one
 * service name. Some cases also pass an XPath to a patient element's extension child, while the
 * rest pass an empty string. The response is kept in a local and not checked, so under MSTest a
 * case fails only if reading the file or the call throws.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using eHealth.DLL;

namespace TestProject1
{
    /// <summary>
    /// The two DeploymentItem attributes copy the named config file and certificate XML into the
    /// directory the tests run from, so any code in the run that opens them by relative name can
    /// find them.
    /// </summary>
    [TestClass]
    [DeploymentItem("PelreTia.Ehealth.CryptoController.dll.config")]
    [DeploymentItem("NzisServicesCertificates.xml")]
    public class UnitTest1
    {
        [TestMethod]
        public void DajRUZidentifikator_TEST()
        {
            // The templates lie three folders above the test assembly, beside the project.
            string filename = @"..\..\..\DajJRUZIdentifikator_Request.xml";
            // A missing template throws here and fails the test before any service call is made.
            StreamReader str = new StreamReader(filename);            
            string message = str.ReadToEnd();
            str.Dispose();
            // Replace swaps every occurrence of the placeholder for the same value, so repeated
            // %guid1 marks share one GUID; the "D" format gives the 36-character hyphenated form,
            // as in 8-4-4-4-12 hex digits.
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            // A second NewGuid call gives a value distinct from the first, so the two placeholders
            // never carry the same identifier.
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // An empty third argument is passed here, unlike the cases below that give an XPath.
            string responseText = eHealthDLL.CallService(message, "DajJRUZIdentifikator_v1", string.Empty);
        }

        [TestMethod]
        public void DajLaboratornuZiadanku_TEST()
        {
            string filename = @"..\..\..\DajLaboratornuZiadanku_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // The step *[local-name()='extension'] matches a child element named extension in any
            // namespace, while the EH and alok prefixes on the earlier steps are left for
            // CallService to bind.
            string responseText = eHealthDLL.CallService(message, "DajLaboratornuZiadanku", "/EH:eHtalkMessage/EH:Body/EH:Data/alok:ZiadankaIdentifikator/alok:Pacient/*[local-name()='extension']");
        }

        [TestMethod]
        public void VyhladajLaboratorneZiadankyLaboratoria_TEST()
        {
            string filename = @"..\..\..\VyhladajLaboratorneZiadankyLaboratoria_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            string responseText = eHealthDLL.CallService(message, "VyhladajLaboratorneZiadankyLaboratoria", string.Empty);
        }

        [TestMethod]
        public void VyhladajLabVysetreniaPacienta_TEST()
        {
            string filename = @"..\..\..\VyhladajLabVysetreniaPacienta_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // Same path shape as above, but rooted at the LaboratorneVysledkyCriteria element of
            // this request body.
            string responseText = eHealthDLL.CallService(message, "VyhladajLabVysetreniaPacienta", "/EH:eHtalkMessage/EH:Body/EH:Data/alok:LaboratorneVysledkyCriteria/alok:Pacient/*[local-name()='extension']");
        }

        [TestMethod]
        public void VyhladajZaznamyOVysetreniach_TEST()
        {
            string filename = @"..\..\..\VyhladajZaznamyOVysetreniach_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // Here the patient element sits under ZaznamOVysetreniCriteria.
            string responseText = eHealthDLL.CallService(message, "VyhladajZaznamyOVysetreniach", "/EH:eHtalkMessage/EH:Body/EH:Data/alok:ZaznamOVysetreniCriteria/alok:Pacient/*[local-name()='extension']");
        }

        [TestMethod]
        public void ZapisLaboratornyVysledok_TEST()
        {
            string filename = @"..\..\..\ZapisLaboratornyVysledok_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // Write requests carry the patient in the CEN EHR_EXTRACT subject_of_care element
            // rather than an alok Pacient element.
            string responseText = eHealthDLL.CallService(message, "ZapisLaboratornyVysledok", "/EH:eHtalkMessage/EH:Body/EH:Data/CEN:EHR_EXTRACT/CEN:subject_of_care/*[local-name()='extension']");
        }

        [TestMethod]
        public void ZapisZaznamOVysetreni_TEST()
        {
            string filename = @"..\..\..\ZapisZaznamOVysetreni_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // Uses the same subject_of_care path as the other write cases.
            string responseText = eHealthDLL.CallService(message, "ZapisZaznamOVysetreni", "/EH:eHtalkMessage/EH:Body/EH:Data/CEN:EHR_EXTRACT/CEN:subject_of_care/*[local-name()='extension']");
        }

        [TestMethod]
        public void ZapisZiadanku_TEST()
        {
            string filename = @"..\..\..\ZapisZiadanku_Request.xml";
            StreamReader str = new StreamReader(filename);
            string message = str.ReadToEnd();
            str.Dispose();
            message = message.Replace("%guid1", Guid.NewGuid().ToString("D"));
            message = message.Replace("%guid2", Guid.NewGuid().ToString("D"));

            // Uses the same subject_of_care path as the other write cases, so a change to that
            // extract layout touches all three.
            string responseText = eHealthDLL.CallService(message, "ZapisZiadanku", "/EH:eHtalkMessage/EH:Body/EH:Data/CEN:EHR_EXTRACT/CEN:subject_of_care/*[local-name()='extension']");
        }
    }
}

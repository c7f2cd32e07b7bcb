using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using eHealth.DLL;

namespace TestProject1
{
    /// <summary>
    /// The COM wrapper as a COM caller uses it. The call needs the STS and the eHealth service, so
    /// here it fails, and the wrapper returns the failure's message and writes error.txt.
    /// </summary>
    [TestClass]
    public class EhealthDllTests
    {
        [TestMethod]
        public void CallEhealthServiceReturnsFailureMessageAndWritesErrorFile()
        {
            File.Delete("error.txt");
            string request = File.ReadAllText(@"..\..\..\DajJRUZIdentifikator_Request.xml");
            eHealthDLL.ICallEhealthService service = new eHealthDLL.IICallEhealthService();

            string result = service.CallEhealthService(request, "DajJRUZIdentifikator_v1", string.Empty);

            Assert.IsFalse(string.IsNullOrEmpty(result));
            StringAssert.StartsWith(File.ReadAllText("error.txt"), result);
        }
    }
}

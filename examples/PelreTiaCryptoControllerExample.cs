using System;
using System.IO;
using System.Reflection;
using PelreTia.Ehealth.CryptoController;

namespace Examples
{
    /// <summary>
    /// The COM+ crypto controller: does COM+'s activation, then signs a file (detached CMS) and
    /// encrypts it for NZIS. Mono's ServicedComponent.Activate is not implemented, so the activation
    /// runs what the controller's Activate runs after it, InitializeComponent.
    /// Argument: file.
    /// </summary>
    static class PelreTiaCryptoControllerExample
    {
        public static void Run(string[] args)
        {
            var controller = new EhealthCryptoController();
            typeof(EhealthCryptoController).GetMethod("InitializeComponent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null);
            byte[] data = File.ReadAllBytes(args[0]);

            Console.WriteLine("detached signature (CMS, base64): " + Convert.ToBase64String(controller.SignByHealthProfessional(data)));
            Console.WriteLine("encrypted for NZIS (CMS, base64): " + Convert.ToBase64String(controller.EncryptForNzis(data)));
        }
    }
}

// Part of the smart card stand-in's setup: puts the private key of each card container into Mono's
// key container store, under the name and provider that SmartCard.PrivateKey opens.
// Usage: ImportKeys.exe <csp name> <password> (<container name> <pfx file>)...
//        ImportKeys.exe --check <password> <pfx file>: exit code 0 when Mono keeps the key on the
//        certificate (CopyWithPrivateKey) and signs and decrypts with it, as the libraries use it.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class ImportKeys
{
    static int Main(string[] args)
    {
        if (args[0] == "--check")
        {
            var pfx = new X509Certificate2(args[2], args[1], X509KeyStorageFlags.Exportable);
            var provider = new RSACryptoServiceProvider();
            provider.ImportParameters(((RSA)pfx.PrivateKey).ExportParameters(true));
            var certificate = new X509Certificate2(pfx.RawData).CopyWithPrivateKey(provider);
            try
            {
                var key = certificate.GetRSAPrivateKey();
                var data = new byte[] { 1, 2, 3 };
                key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return key.Decrypt(certificate.GetRSAPublicKey().Encrypt(data, RSAEncryptionPadding.Pkcs1), RSAEncryptionPadding.Pkcs1).Length == 3 ? 0 : 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }
        for (int i = 2; i + 1 < args.Length; i += 2)
        {
            var certificate = new X509Certificate2(args[i + 1], args[1], X509KeyStorageFlags.Exportable);
            var key = (RSA)certificate.PrivateKey;
            var cspParameters = new CspParameters(1, args[0], args[i]) { Flags = CspProviderFlags.UseMachineKeyStore, KeyNumber = 1 };
            // Mono keeps a container's old key when it already exists: remove it first.
            using (var old = new RSACryptoServiceProvider(cspParameters))
            {
                old.PersistKeyInCsp = false;
            }
            using (var provider = new RSACryptoServiceProvider(key.KeySize, cspParameters))
            {
                provider.ImportParameters(key.ExportParameters(true));
                provider.PersistKeyInCsp = true;
            }
            Console.WriteLine("key container " + args[i]);
        }
        return 0;
    }
}

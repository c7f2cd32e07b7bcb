using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PelreTia.Ehealth.CryptoController")]
[assembly: InternalsVisibleTo("TestProject1")]

namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// DEFAULT is zero, so it adds nothing when combined with the other flags.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [Flags]
    internal enum CryptDecryptFlags : uint
    {
        DEFAULT,
        CRYPT_OAEP = 0x00000040,// Encryption and decryption are done using the OAEP (Optimal Asymmetric Encryption Padding) scheme.
        CRYPT_DECRYPT_RSA_NO_PADDING_CHECK = 0x00000020, 
    }
}

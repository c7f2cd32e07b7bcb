/*
 * Sequential Unicode mirror of the native key provider info record, naming a key's container and
 * provider, the provider type, flags, provider parameters and key spec.
 */
namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage("ReSharper", "InconsistentNaming")]
#pragma warning disable 169
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CRYPT_KEY_PROV_INFO
    {
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global")]
        [SuppressMessage("ReSharper", "ConvertToConstant.Global")]
        public string pwszContainerName;
        /// <summary>
        /// Strings are marshalled as the wide strings that the native structure holds.
        /// </summary>
        public string pwszProvName;
        /// <summary>
        /// Field order must match the native layout, since sequential layout places each field in
        /// declaration order.
        /// </summary>
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }
#pragma warning restore 169
}

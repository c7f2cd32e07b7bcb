/*
 * Holds one composition's Rcid, digest bytes and digest algorithm OID, as built by Esid when
 * hashing or decoding.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace eHealth.Security.Esid
{
    public struct CompositionHash
    {
        public const string SHA256AlgorithmIdentifier = "2.16.840.1.101.3.4.2.1";
        public Rcid RcidValue { get; private set; }
        public Oid HashAlhorithm { get; private set; }
        public byte[] Hash { get; private set; }

        /// <summary>
        /// Keeps the array reference as given, not a copy.
        /// </summary>
        internal CompositionHash(Rcid compositionRcid, byte[] hashValue, Oid algorithm) : this()
        {
            RcidValue = compositionRcid;
            HashAlhorithm = algorithm;
            Hash = hashValue;
        }
    }
}

/*
 * ASN.1 model of the ESID content that Esid signs and encrypts. ESIDContentAsn1 is a sequence of
 * version 1 and the IdPrZS string, followed by an optional [0] holding IdAt and an optional [1]
 * holding the compositions. ESIDContentCompositionAsn1 is one composition entry: hash algorithm,
 * hash octets and RcidAsn1. Each class is built either from values for encoding or from a parsed
 * Asn1Sequence through GetInstance, and ToAsn1Object writes members in the order the sequence
 * constructor reads them.
 */
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.X509;

namespace eHealth.Security.Esid
{
    /// <summary>
    /// Only version 1 is written or accepted; parsing any other version throws.
    /// </summary>
    internal class ESIDContentAsn1 : Asn1Encodable
    {
        private const int VERSION = 1;
        readonly BigInteger _version;
        readonly DerUtf8String _idPrZS;
        readonly DerUtf8String _idAt;

        public int Version
        {
            get { return _version.IntValue; }
        }

        public string IdPrZS
        {
            get { return _idPrZS.GetString(); }
        }

        public string IdAt
        {
            // Null when the content had no [0] member.
            get { return _idAt == null ? null : _idAt.GetString(); }
        }

        public ESIDContentCompositionsAsn1 Compositions { get; private set; }

        /// <summary>
        /// A null idat stays null, so no [0] member is written.
        /// </summary>
        public ESIDContentAsn1(string idprzs, string idat, ESIDContentCompositionsAsn1 compositions)
            : this(new DerUtf8String(idprzs),
                   idat != null ? new DerUtf8String(idat) : null,
                   compositions)
        { }

        /// <summary>
        /// Version is always set to the constant rather than taken from the caller; null
        /// compositions leave the [1] member out.
        /// </summary>
        public ESIDContentAsn1(DerUtf8String idprzs, DerUtf8String idat, ESIDContentCompositionsAsn1 compositions)
        {
            if (idprzs == null)
            {
                throw new ArgumentNullException("idprzs");
            }

            this._version = BigInteger.ValueOf(VERSION);
            this._idPrZS = idprzs;
            if (idat != null)
            {
                this._idAt = idat;
            }
            if (compositions != null)
            {
                this.Compositions = compositions;
            }
        }

        /// <summary>
        /// Expects version and IdPrZS at positions 0 and 1; a first member that is not an integer
        /// fails the DerInteger cast with InvalidCastException.
        /// </summary>
        public ESIDContentAsn1(Asn1Sequence seq)
        {
            if (seq == null)
            {
                throw new ArgumentNullException("seq");
            }

            if (seq.Count < 2)
            {
                throw new ArgumentException("Invalid number of sequence members");
            }

            _version = ((DerInteger)seq[0]).Value;

            if (_version.IntValue != VERSION)
            {
                throw new ArgumentException("Incompatibile version of ESID content.");
            }

            // Scans every member but uses only tagged ones: tag 0 gives IdAt, tag 1 gives the
            // compositions, and any other tag throws; untagged members beyond position 1 are
            // ignored.
            for (int i = 0; i < seq.Count; i++)
            {
                if(seq[i] is DerTaggedObject)
                {
                    DerTaggedObject derTaggedObject = (DerTaggedObject)seq[i];
                    switch (derTaggedObject.TagNo)
                    {
                        case 0:
                            _idAt = DerUtf8String.GetInstance(derTaggedObject, false);
                            break;
                        case 1:
                            Compositions = ESIDContentCompositionsAsn1.GetInstance(derTaggedObject, true);
                            break;
                        default:
                            throw new ArgumentException("Invalig tag number");
                    }
                }
            }
            // IdPrZS must sit at position 1 as a UTF8String, even when tagged members follow it.
            _idPrZS = DerUtf8String.GetInstance(seq[1]);
        }

        /// <summary>
        /// Returns null or an existing instance unchanged, parses a sequence, and throws for
        /// anything else.
        /// </summary>
        public static ESIDContentAsn1 GetInstance(object obj)
        {
            if (obj == null || obj is ESIDContentAsn1)
            {
                return (ESIDContentAsn1)obj;
            }

            if (obj is Asn1Sequence)
            {
                return new ESIDContentAsn1((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, "obj");
        }

        /// <summary>
        /// Example: content with only IdPrZS encodes as a two-member sequence, the minimum the
        /// parsing constructor accepts; IdAt and the compositions are appended as explicit [0] and
        /// [1] when present.
        /// </summary>
        public override Asn1Object ToAsn1Object()
        {
            Asn1EncodableVector v = new Asn1EncodableVector(new Asn1Encodable[]
            {
                new DerInteger(_version),
                _idPrZS,
            });

            if (_idAt != null)
            {
                v.Add(new DerTaggedObject(true, 0, _idAt));
            }

            if (Compositions != null)
            {
                v.Add(new DerTaggedObject(true, 1, Compositions));
            }
            return new DerSequence(v);
        }
    }

    /// <summary>
    /// One composition entry: hash algorithm identifier, hash value and the composition's Rcid.
    /// </summary>
    internal class ESIDContentCompositionAsn1 : Asn1Encodable
    {
        readonly AlgorithmIdentifier _HashOid;
        readonly DerOctetString _Hash;
        readonly RcidAsn1 _RcId;

        /// <summary>
        /// Dotted OID string of the hash algorithm, such as the SHA-256 identifier that Esid
        /// writes.
        /// </summary>
        public string HashOidValue
        {
            get { return _HashOid.ObjectID.Id; }
        }

        public byte[] HashValue
        {
            get { return _Hash.GetOctets(); }
        }

        public RcidAsn1 RcIdValue
        {
            get { return _RcId; }
        }

        /// <summary>
        /// Wraps the OID string and hash bytes in their ASN.1 types before the main constructor's
        /// null checks.
        /// </summary>
        public ESIDContentCompositionAsn1(string oid, byte[] value, RcidAsn1 rcId)
            : this(new AlgorithmIdentifier(oid),
                   new DerOctetString(value),
                   rcId)
        { }

        public ESIDContentCompositionAsn1(AlgorithmIdentifier oid, DerOctetString hash, RcidAsn1 rcId)
        {
            if (oid == null)
            {
                throw new ArgumentNullException("oid");
            }
            if (hash == null)
            {
                throw new ArgumentNullException("hash");
            }
            if (rcId == null)
            {
                throw new ArgumentNullException("rcId");
            }
            this._HashOid = oid;
            this._Hash = hash;
            this._RcId = rcId;
        }

        /// <summary>
        /// Requires exactly three members, read in the order ToAsn1Object writes them.
        /// </summary>
        public ESIDContentCompositionAsn1(Asn1Sequence seq)
        {
            if (seq == null)
            {
                throw new ArgumentNullException("seq");
            }

            if (seq.Count != 3)
            {
                throw new ArgumentException("Invalid number of sequence members");
            }

            this._HashOid = AlgorithmIdentifier.GetInstance(seq[0]);
            this._Hash = Asn1OctetString.GetInstance(seq[1]) as DerOctetString;
            this._RcId = RcidAsn1.GetInstance(seq[2]);
        }

        public static ESIDContentCompositionAsn1 GetInstance(object obj)
        {
            if (obj == null || obj is ESIDContentCompositionAsn1)
            {
                return (ESIDContentCompositionAsn1)obj;
            }

            if (obj is Asn1Sequence)
            {
                return new ESIDContentCompositionAsn1((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, "obj");
        }

        /// <summary>
        /// Explicit tagging hands the inner object to GetInstance(object); implicit tagging accepts
        /// only an inner sequence.
        /// </summary>
        public static ESIDContentCompositionAsn1 GetInstance(Asn1TaggedObject obj, bool isExplicit)
        {
            Asn1Object inner = obj.GetObject();

            if (isExplicit)
            {
                return GetInstance(inner);
            }

            if (inner is Asn1Sequence)
            {
                return new ESIDContentCompositionAsn1((Asn1Sequence)inner);
            }

            throw new ArgumentException("Unable to convert: " + inner.GetType().Name, "obj");
        }

        /// <summary>
        /// Encoded as a plain DER sequence, so the Asn1Sequence constructor reads it back directly.
        /// </summary>
        public override Asn1Object ToAsn1Object()
        {
            Asn1EncodableVector v = new Asn1EncodableVector();
            v.Add(_HashOid);
            v.Add(_Hash);                                               
            v.Add(_RcId);
            return new DerSequence(v); 
        }
    }
}

/*
 * Holds a pair of UTF8String values, Root then Extension, encoded as an ASN.1 SEQUENCE. Instances
 * are built from strings, from DerUtf8String values, or by parsing a two-member sequence. The
 * GetInstance overloads route plain and tagged objects to the sequence parser, and ToAsn1Object
 * writes the two values back in the same order.
 */
using System;
using Org.BouncyCastle.Asn1;

namespace eHealth.Security.Esid
{
    internal class RcidAsn1 : Asn1Encodable
    {
        private readonly DerUtf8String _Root;
        private readonly DerUtf8String _Extension;

        public string Root
        {
            get
            {
                // Decodes the stored DER string on each read. The value can't be null, because
                // every constructor either rejects null or takes it from a parsed member.
                return _Root.GetString();
            }
        }

        public string Extension
        {
            get
            {
                return _Extension.GetString();
            }
        }

        public RcidAsn1(string root, string extension)
            : this(new DerUtf8String(root), new DerUtf8String(extension))
        {
        }

        /// <summary>
        /// Both parts are required. Null for either one throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        public RcidAsn1(DerUtf8String root, DerUtf8String extension)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
            if (extension == null)
            {
                throw new ArgumentNullException("extension");
            }

            _Root = root;
            _Extension = extension;
        }

        /// <summary>
        /// The member order is fixed: the first member is Root and the second is Extension. A
        /// sequence with any other count throws. A member that is not a UTF8String is rejected by
        /// DerUtf8String.GetInstance.
        /// </summary>
        public RcidAsn1(Asn1Sequence seq)
        {
            if (seq == null)
            {
                throw new ArgumentNullException("seq");
            }

            if (seq.Count != 2)
            {
                throw new ArgumentException("Invalid number of sequence members");
            }

            _Root = DerUtf8String.GetInstance(seq[0]);
            _Extension = DerUtf8String.GetInstance(seq[1]);
        }

        /// <summary>
        /// Null returns null and an existing RcidAsn1 is returned unchanged. Only a sequence is
        /// parsed, and any other type throws ArgumentException.
        /// </summary>
        public static RcidAsn1 GetInstance(object obj)
        {
            if (obj == null || obj is RcidAsn1)
            {
                return (RcidAsn1)obj;
            }

            if (obj is Asn1Sequence)
            {
                return new RcidAsn1((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, "obj");
        }

        /// <summary>
        /// With an explicit tag, the tagged content is the full encoded object and goes through the
        /// general factory. With an implicit tag, the content must already be a sequence.
        /// </summary>
        public static RcidAsn1 GetInstance(Asn1TaggedObject obj, bool isExplicit)
        {
            Asn1Object asn1Object = obj.GetObject();
            if (isExplicit)
            {
                return GetInstance(asn1Object);
            }

            if (asn1Object is Asn1Sequence)
            {
                return new RcidAsn1((Asn1Sequence)asn1Object);
            }

            throw new ArgumentException("Unable to convert: " + asn1Object.GetType().Name, "obj");
        }

        public override Asn1Object ToAsn1Object()
        {
            // The order is Root then Extension, the same order the sequence constructor reads, so
            // encoding and then parsing returns the same values.
            return new DerSequence(new Asn1Encodable[] { _Root, _Extension });
        }
    }
}

using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
namespace eHealth.Security.Esid
{
    internal class ESIDContentCompositionsAsn1 : Asn1Encodable
    {
        /// <summary>
        /// Items returns this list itself, so changes made through Items show up in the next
        /// encoding.
        /// </summary>
        private readonly List<ESIDContentCompositionAsn1> compositions = new List<ESIDContentCompositionAsn1>();

        /// <summary>
        /// Get a list of ESIDContentCompositions
        /// </summary>
        public List<ESIDContentCompositionAsn1> Items { get { return this.compositions; } }

        /// <summary>
        /// Appends one composition. Duplicates are kept, and the arguments are handed straight to
        /// the composition constructor.
        /// </summary>
        public void Add( string hashOid, byte[] hashValue, RcidAsn1 rcId )
        {
            ESIDContentCompositionAsn1 esidComposition = new ESIDContentCompositionAsn1( hashOid, hashValue, rcId );
            this.compositions.Add( esidComposition );
        }


        /// <summary>
        /// Initialise instance data
        /// </summary>
        public ESIDContentCompositionsAsn1( )
        {
        }


        /// <summary>
        /// Parse ASN1 object into ESIDContentCompositionsAsn1
        /// </summary>
        /// <param name="set">A non-null ASN.1 set containing ESIDContentCompositionAsn1s</param>
        /// <remarks>
        /// The <c>set</c> is assumed to provide at least one ESIDContentCompositionAsn1
        /// </remarks>
        private ESIDContentCompositionsAsn1( Asn1Set set )
        {
            if (set == null)
            {
                throw new ArgumentNullException( "set" );
            }

            // An empty set is accepted and yields no items. What each element must be is decided
            // by the composition's own GetInstance.
            foreach (object obj in set)
            {
                ESIDContentCompositionAsn1 item = ESIDContentCompositionAsn1.GetInstance(obj);
                this.compositions.Add(item);
            }

        }


        /// <summary>
        /// Parse various objects into a ESIDContentCompositionsAsn1:
        /// </summary>
        /// <param name="obj">May be already a ESIDContentCompositionsAsn1, or an ASN.1 set
        /// containing ESIDContentCompositionsAsn1</param>
        /// <returns>
        /// An ESIDContentCompositionsAsn1 instance, or null if <c>obj</c> is null.
        /// </returns>
        public static ESIDContentCompositionsAsn1 GetInstance(object obj)
        {
            // Null input returns null instead of throwing, so callers must check the result.
            if (obj == null || obj is ESIDContentCompositionsAsn1)
            {
                return (ESIDContentCompositionsAsn1)obj;
            }

            if (obj is Asn1Set)
            {
                return new ESIDContentCompositionsAsn1((Asn1Set)obj);
            }

            throw new ArgumentException("unknown object in factory: " + obj.GetType().Name, "obj");
        }


        /// <summary>
        /// Parse an ASN.1 encoded object into ESIDContentCompositionsAsn1
        /// </summary>
        /// <param name="obj">A "Tagged" Asn1 object, containing an ASN.1 encoded set of ESIDContentCompositionAsn1s</param>
        /// <param name="isExplicit"><c>true</c> if the tagged object is explicit, as opposed to impliccit. <c>false</c> if it is implicit. <b>Practically always, this parameter should be true.</b></param>
        /// <returns>An ESIDContentCompositionsAsn1 instance.</returns>
        public static ESIDContentCompositionsAsn1 GetInstance( Asn1TaggedObject obj, bool isExplicit )
        {
            Asn1Object asn1Object = obj.GetObject();
            // Explicit tagging keeps a complete encoding inside, so it goes through the general
            // factory. Implicit tagging must hold the bare set.
            if (isExplicit)
            {
                return GetInstance(asn1Object);
            }
            if (asn1Object is Asn1Set)
            {
                return new ESIDContentCompositionsAsn1((Asn1Set)asn1Object);
            }

            throw new ArgumentException("Unable to convert: " + asn1Object.GetType().Name, "obj");
        }



        /// <summary>
        /// Converts class instance into a propert ASN.1 object.
        /// </summary>
        /// <returns>A DER set containing the compositions.</returns>
        public override Asn1Object ToAsn1Object()
        {
            Asn1Encodable[] items = this.compositions.ToArray();
            Asn1EncodableVector vector = new Asn1EncodableVector( items );
            // DER sorts SET elements by their encoding, so the encoded order need not match the
            // order of Items.
            return new DerSet( vector );
        }

        
    }
}

/*
 * Pairs an OID, built from its dotted string form, with a string value.
 */
using System.Security.Cryptography;

namespace Welteria.Client
{
	internal struct SignedAttribute
	{
		public Oid AttributeOid;
		public string AttributeValue;

		internal SignedAttribute(string oid, string value)
		{
			AttributeOid = new Oid(oid);
			AttributeValue = value;
		}
	}
}

/*
 * Declares the result codes of an Esid signature check, and Rcid, which pairs an Oid root with a
 * string extension.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using PelreTia.Security.SmartCards;
using Welteria.Client.Pkcs7;

using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;

namespace eHealth.Security.Esid
{
    #region declarations
	/// <summary>
	/// Signature status.
	/// </summary>
	public enum EsidSignatureStatus : int
	{
		/// <summary>
		/// NotVerified is -1, so default(EsidSignatureStatus) equals OK (0), not NotVerified.
		/// </summary>
		NotVerified			= -1,
		OK					= 0,
		UnableToVerifySigner= 1,
		InvalidSignature	= 2
    }

	public struct Rcid
	{
		public Oid		Root;
        public string   Extension;
    }
    #endregion
}

/*
 * Enumerates CMS content types, with UNKNOWN as zero so a default value names no recognized type.
 */
using System.Security.Cryptography.X509Certificates;

namespace Welteria.Client.Pkcs7
{
    #region Declarations
    internal enum CmsContentType
	{
		UNKNOWN = 0,
		DATA    = 1,
		SIGNEDDATA	= 2,
		ENVELOPEDDATA = 3,
		SIGNEDANDENVELOPEDDATA = 4,
		DIGESTEDDATA = 5,
		ENCRYPTEDDATA = 6,
		COMPRESSEDDATA = 7
    }
    #endregion
}

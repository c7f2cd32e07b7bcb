/*
 * Represents a card sitting in a named reader. Construction connects through the manager, reads
 * the card's ATR and asks WinSCard for the card names registered for that ATR. The first name
 * selects the cryptographic service provider, through which the card's key containers are
 * enumerated, certificates with private keys are read, and the card GUID is fetched lazily. A
 * handler on the manager's reader-state event marks the card ejected and raises Ejected, and
 * Dispose removes that handler. Failing native calls store their Win32 error in _LastResultCode,
 * which later steps read to decide between returning null and throwing.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    public sealed class SmartCard : IDisposable
    {
        /// <summary>
        /// Attribute class for vendor-defined smart card attributes, used as the high part of
        /// VENDOR_NAME.
        /// </summary>
        const uint SCARD_CLASS_VENDOR_DEFINED = 7;
        const int SCARD_AUTOALLOCATE = -1;

        /// <summary>
        /// Shifts the class into the bits from bit 16 and ORs the value into the low bits, for
        /// example class 7 and 0x0100 give 0x70100.
        /// </summary>
        static uint SCardAttrValue(uint attrClass, uint val)
        {
            return (attrClass << 16) | val;
        }

        public static uint VENDOR_NAME
        {
            get
            {
                return SCardAttrValue(SCARD_CLASS_VENDOR_DEFINED, 0x0100);
            }
        }



        /// <summary>
        /// Last native result seen by any method of this instance, so it reflects whichever call
        /// set it most recently rather than only the current operation.
        /// </summary>
        WinApiResultCodes _LastResultCode;
        SmartCardManager Manager { get; set; }

        /// <summary>
        /// Hyphen-separated hex of the ATR bytes as produced by BitConverter.ToString, so the bytes
        /// 0x3B, 0x8F give "3B-8F". It stays null when the attribute could not be read.
        /// </summary>
        public string ATR { get; private set; }
        /// <summary>
        /// Card names registered for this ATR, of which only Names[0] is used to pick the provider.
        /// </summary>
        public string[] Names { get; private set; }

        /// <summary>
        /// True only when the second ListCards call succeeded and returned at least one name; this
        /// gates certificate and identifier access.
        /// </summary>
        public bool IsIntroduced
        {
            get
            {
                return (Names != null && Names.Length > 0);
            }
        }

        public string Reader { get; private set; }
        /// <summary>
        /// Indicates whether a smart card has been physically ejected from a reader or not.
        /// </summary>
        public bool IsEjected { get; private set; }

        byte[] _CardIdentifier = null;
        /// <summary>
        /// Gets a smart card identifier.
        /// </summary>
        public byte[] CardIdentifier
        {
            get
            {
                // Without a card name no provider can be chosen, so an identifier that is not yet
                // cached cannot be fetched.
                if (_CardIdentifier == null && !IsIntroduced)
                    throw new UnknownSmartCardException(String.Format("Unable to get an identifier of a smart card inserted in the reader \"{0}\". Unknown card.", Reader));
                // The identifier is cached after a non-null read, while a null result is queried
                // again on the next access. The provider handle is closed when the using block
                // ends.
                if (_CardIdentifier == null)
                    using (var cryptoprovider = EstablishCryptoContextByCardInfo(this))
                    {
                        _CardIdentifier = GetCardUID(cryptoprovider);
                    }
                return _CardIdentifier;
            }
        }

        public event SmartCardEjectedEventHandler Ejected;
        void OnEject(EventArgs args)
        {
            // IsEjected is set before Ejected is raised, so handlers already see the updated flag.
            IsEjected = true;
            if (Ejected != null) { Ejected(this, args); }
        }

        /// <summary>
        /// Kept in a field so that Dispose can unsubscribe the same delegate instance.
        /// </summary>
        SmartcardReaderStateChangeHandler _SmartcardReaderStateChangeHandler;
        /// <summary>
        /// The handler is attached after connecting, so a constructor that throws leaves nothing
        /// subscribed to the manager.
        /// </summary>
        internal SmartCard(string readerName, SmartCardManager manager)
        {
            Reader = readerName;
            Manager = manager;

            using (var connection = Connect())
            {
                WinApiResultCodes? resultCode;
                byte[] atr = null;

                // Only a null return counts as failure here, in which case ATR and Names stay null
                // and IsIntroduced is false.
                atr = Manager.GetSmartcardAttributeValue(connection, SmartcardAttribute.AtrString, out resultCode);

                if (atr != null)
                {
                    ATR = BitConverter.ToString(atr);
                    // ListCards takes the ATR by pointer, so the bytes are copied into unmanaged
                    // memory, which is freed after the second call.
                    IntPtr ptrAtr = Marshal.AllocHGlobal(atr.Length);
                    Marshal.Copy(atr, 0, ptrAtr, atr.Length);
                    // The first ListCards call uses a null buffer and only reports the required
                    // buffer length.
                    var size = GetCardListBufferSize(ptrAtr);
                    var csNames = new char[size];

                    resultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListCards(Manager.CurrentContext, ptrAtr, null, 0, csNames, ref size);

                    // Names come only from a second ListCards call that succeeded.
                    if (resultCode == WinApiResultCodes.SCARD_S_SUCCESS)
                    {
                        // The result is a multi-string of names separated by NUL and ended by a
                        // double NUL, so "A\0B\0\0" splits into ["A","B"] once empty entries are
                        // dropped.
                        Names = new string(csNames).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    Marshal.FreeHGlobal(ptrAtr);
                }
            }

            _SmartcardReaderStateChangeHandler = new SmartcardReaderStateChangeHandler(Manager_ReaderStateChanged);
            Manager.ReaderStateChanged += _SmartcardReaderStateChangeHandler;
        }

        #region Logic

        void Manager_ReaderStateChanged(object sender, SmartCardReaderStateChangedEventArgs args)
        {
            // Events for other readers, or for states other than CardEjected, are ignored.
            if ((args.ReaderName == Reader) && (args.State == ReaderState.CardEjected))
            {
                OnEject(new EventArgs());
            }
        }

        public X509SmartCardCertificate2[] GetAvailableCertificates()
        {
            if (!IsIntroduced)
                throw new UnknownSmartCardException(String.Format("Unable to get a certificates from a smart card inserted in the reader \"{0}\". Unknown card. Please verify if you have instaled appropriate card software.", Reader));

            var certList = new List<X509SmartCardCertificate2>();
            // The provider is chosen once from the first registered card name and reused for every
            // container.
            string providerName = Manager.GetCryptoServiceProviderByCardName(Names[0]);
            foreach (string containerName in GetCertificateContainers())
            {
                // Each container gets its own provider context, which is closed at the end of that
                // iteration.
                var cryptoProvider = EstablishCryptoContext(containerName, providerName);
                if (cryptoProvider == null)
                {
                    // A context that cannot be opened ends the whole call with null instead of a
                    // partial array, with the cause left in _LastResultCode.
                    return null;
                }

                var userKeySpecification = UserKeySpecification.AT_KEYEXCHANGE;
                IntPtr key = IntPtr.Zero;
                if (WincryptUnsafeMethods.CryptGetUserKey(cryptoProvider, userKeySpecification, ref key))
                {
                    // A fixed 4048-byte buffer is used: len goes in as its capacity and comes back
                    // as the certificate's actual length, which is then passed to
                    // CertCreateCertificateContext.
                    byte[] certBytes = new byte[4048];
                    int len = 4048;
                    if (WincryptUnsafeMethods.CryptGetKeyParam(key, UserKeyParam.KP_CERTIFICATE, certBytes, ref len, 0))
                    {
                        CertificateContext cStruct = new CertificateContext();
                        IntPtr intPtr = WincryptUnsafeMethods.CertCreateCertificateContext(CertificateEncodingType.X509AsnEncoding, certBytes, len);

                        // A certificate whose context cannot be created is skipped.
                        if (intPtr != IntPtr.Zero)
                        {
                            cStruct = (CertificateContext)Marshal.PtrToStructure(intPtr, typeof(CertificateContext));
                            byte[] certEncodedBytes = new byte[cStruct.cbCertEncoded];
                            Marshal.Copy(cStruct.pbCertEncoded, certEncodedBytes, 0, cStruct.cbCertEncoded);

                            // Only the key-exchange key pair is examined, and its private key is
                            // opened from the machine key store with the existing key and attached
                            // with CopyWithPrivateKey, which the copy keeps.
                            var cert = new X509SmartCardCertificate2(new X509Certificate2(certEncodedBytes).CopyWithPrivateKey(PrivateKey(userKeySpecification, providerName, containerName)), Reader, ATR);
                            certList.Add(cert);
                        }
                    }

                }
                else
                {
                    // Only a missing user key records an error; a failed KP_CERTIFICATE read skips
                    // the container without recording anything.
                    _LastResultCode = (WinApiResultCodes)Marshal.GetLastWin32Error();
                }
                cryptoProvider.Close();
            }

            return certList.ToArray();
        }

        public void Dispose()
        {
            // Only detaches from the manager's event, so Ejected stops firing after disposal; no
            // native handle is kept between calls.
            Manager.ReaderStateChanged -= _SmartcardReaderStateChangeHandler;
        }

        /// <summary>
        /// Opens a context on the reader itself rather than on a named container, enumerates
        /// through it and closes it on every path.
        /// </summary>
        string[] GetCertificateContainers()
        {

            SafeCryptoProviderHandle cryptoProvider = null;
            string[] csContainersNames = null;
            try
            {
                cryptoProvider = EstablishCryptoContextByCardInfo(this);
                if (cryptoProvider != null)
                {
                    csContainersNames = GetCertificateContainers(cryptoProvider);

                }
            }
            catch (Exception ex)
            {

                // Any exception, including the ArgumentNullException from the inner overload, is
                // rewrapped in a plain Exception that keeps the original as its inner exception.
                throw new Exception("Uanble get a containsers of certificates from a smart card.", ex);
            }
            finally
            {
                if (cryptoProvider != null)
                {
                    cryptoProvider.Close();
                }
            }

            // A null list means the context could not be opened or enumeration stopped on an error
            // other than ERROR_NO_MORE_ITEMS. A nonzero recorded code turns this into an
            // exception, while a zero code lets null reach the caller.
            if (csContainersNames == null && _LastResultCode != 0)
            {
                throw new Exception(String.Format("Uanble get a containsers of certificates from a smart card (ERROR: {0})", _LastResultCode.ToString()));
            }

            return csContainersNames;
        }

        SafeCryptoProviderHandle EstablishCryptoContextByCardInfo(SmartCard card)
        {
            // Builds a container path with an empty container part, which addresses the card in
            // that reader; for example, reader "R1" gives \\.\R1\.
            string containerName = String.Format(@"\\.\{0}\", card.Reader);

            string providerName = Manager.GetCryptoServiceProviderByCardName(card.Names[0]);
            return EstablishCryptoContext(containerName, providerName);
        }

        SafeCryptoProviderHandle EstablishCryptoContext(string containerName, string providerName)
        {
            SafeCryptoProviderHandle cryptoProvider;
            // There are two failure paths: when the helper returns false the Win32 error is
            // recorded, while an invalid handle returns null without recording one.
            if (!CryptoHelper.EstablishCryptoContext(containerName, providerName, out cryptoProvider))
            {
                _LastResultCode = (WinApiResultCodes)Marshal.GetLastWin32Error();
                return null;
            }

            if (cryptoProvider.IsInvalid)
            {
                return null;
            }

            return cryptoProvider;
        }

        string[] GetCertificateContainers(SafeCryptoProviderHandle cryptoProvider)
        {
            if (cryptoProvider == null)
            {
                throw new ArgumentNullException("cryptoProvider");
            }

            List<string> names = new List<string>();

            bool success = false;
            int bufferLen = 256;
            byte[] containerNameBytes = new byte[256];
            ASCIIEncoding ae = new ASCIIEncoding();
            CryptoProviderParamFlags flags = CryptoProviderParamFlags.CRYPT_FIRST;
            // The first call passes CRYPT_FIRST and later calls pass CRYPT_NEXT, and the loop
            // stops at the first failed call.
            do
            {
                success = WincryptUnsafeMethods.CryptGetProvParam(cryptoProvider, CryptoProviderParam.PP_ENUMCONTAINERS, containerNameBytes, ref bufferLen, flags);
                if (!success)
                {
                    _LastResultCode = (WinApiResultCodes)Marshal.GetLastWin32Error();
                    // In a do-while loop, continue jumps to the while test, which is false here,
                    // so this exits the loop.
                    continue;
                }
                // The buffer holds a NUL-terminated ASCII name, and everything after the first NUL
                // is dropped.
                var completeName = ae.GetString(containerNameBytes);
                var firstNullCharIndex = completeName.IndexOf('\0');
                string name = completeName.Substring(0, firstNullCharIndex);
                // Stored as a fully qualified name, so reader R1 and container K give \\.\R1\K.
                names.Add(String.Format(@"\\.\{1}\{0}", name, Reader));
                // Both the length and the buffer are reset, because the previous call shrank
                // bufferLen to the size of the last name.
                bufferLen = 256;
                containerNameBytes = new byte[256];
                flags = CryptoProviderParamFlags.CRYPT_NEXT;
            } while (success);
            // Ending on ERROR_NO_MORE_ITEMS is the normal end and yields the names found; any
            // other error gives null, even if some names were already read.
            if (!success && _LastResultCode != WinApiResultCodes.ERROR_NO_MORE_ITEMS)
            {
                return null;
            }

            return names.ToArray();
        }

        RSACryptoServiceProvider PrivateKey(UserKeySpecification keytype, string providerName, string containerName)
        {

            // UseExistingKey stops a new key pair from being created when none exists.
            CspParameters cspParameters = new CspParameters( ) { KeyContainerName = containerName, ProviderName = providerName, ProviderType = (int)CryptoProviderType.RsaFull, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey, KeyNumber = (int)keytype };
            // Because of UseExistingKey, this constructor throws a CryptographicException when the
            // container holds no key of the requested type.
            var rsaCryptoServiceProvider = new RSACryptoServiceProvider(cspParameters);
            return rsaCryptoServiceProvider;
        }

        SmartCardConnection Connect()
        {
            return Manager.ConnectCard(Reader);
        }

        int GetCardListBufferSize(IntPtr cardAtr)
        {
            int bufferSize = 0;

            // The result code is recorded in _LastResultCode, and bufferSize comes back as the
            // length that ListCards reports for the names.
            _LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListCards(
                Manager.CurrentContext, cardAtr, null, 0, null, ref bufferSize);
            return bufferSize;
        }

        byte[] GetCardUID(SafeCryptoProviderHandle cryptoProvider)
        {
            if (cryptoProvider == null)
            {
                throw new ArgumentNullException("cryptoProvider");
            }

            byte[] uid =null;

            bool success = false;
            int bufferLen = 256;
            byte[] buff = new byte[256];
            CryptoProviderParamFlags flags = 0;
            // The value is written into buff through a reference to its first element. bufferLen
            // comes back as the number of bytes written and is used to trim the 256-byte buffer,
            // for example to 16 bytes for a GUID-sized value.
            success = WincryptUnsafeMethods.CryptGetProvParamX(cryptoProvider, CryptoProviderParam.PP_SMARTCARD_GUID, ref buff[0], ref bufferLen, flags);
            if (!success)
            {
                _LastResultCode = (WinApiResultCodes)Marshal.GetLastWin32Error();
            }
            else
            {
                uid = buff.Take(bufferLen).ToArray();
            }

            // ERROR_NO_MORE_ITEMS leaves the result as null; every other failure is raised as an
            // exception built from the code, a Win32Exception for a code that is not an HRESULT.
            if (!success && _LastResultCode != WinApiResultCodes.ERROR_NO_MORE_ITEMS)
            {
                throw Marshal.GetExceptionForHR((int)_LastResultCode) ?? new System.ComponentModel.Win32Exception((int)_LastResultCode);
            }
            return uid;
        }
        #endregion
    }
}

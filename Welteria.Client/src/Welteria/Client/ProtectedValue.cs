using System;
using System.Security.Cryptography;
using System.Text;

namespace Welteria.Client
{
    /// <summary>
    /// Protects values with memory protection with some additional measures.
    ///
    /// However please remember that usage of this class may not provide sufficient
    /// protection when data (password at application level) leaves SecureString
    /// (for example when it is sent to the peer in plaintext over the insecure channel).
    /// </summary>
    internal class ProtectedValue : IDisposable
    {
        // internal fields
        private static byte _StartMark = 0x0;

        // instance fields
        private bool _isProtected;
        
        /// <summary>
        /// Set once by Dispose; every public operation after that throws.
        /// </summary>
        private bool _disposed;
// ReSharper disable InconsistentNaming
        private byte[] _protectedValue;
// ReSharper restore InconsistentNaming

        // control fields
        public int Size { get { return _protectedValue.Length; } }

        // properties
        public bool IsProtected { get { return _isProtected; } }

        /// <summary>
        /// The finalizer and Dispose() share one path that overwrites the buffer with random bytes.
        /// </summary>
        ~ProtectedValue()
        {
            Dispose(true);
        }

        private object _Lock = new object();

        // constructor
        public ProtectedValue()
        {
            _protectedValue = null;
        }

        /// <summary>
        /// Takes ownership of the given array; it is padded into a new one, which is then
        /// encrypted, and the given array is wiped.
        /// </summary>
        internal ProtectedValue(byte[] value)
        {
            _protectedValue = value;
            this.Protect();
        }

        // instance methods
        public byte[] GetBytes()
        {
            CheckState();

            return _protectedValue;
        }

        public ProtectedValue Clone()
        {
            CheckState();

            var clone = new ProtectedValue();

            lock (_Lock)
            {
                clone._protectedValue = new byte[Size];
                _protectedValue.CopyTo(clone._protectedValue, 0);
                clone._isProtected = _isProtected;
                // The copy keeps the source's state; Protect only acts when that state is
                // unprotected, so a copy of plain data comes back protected.
                clone.Protect();
            }

            return clone;
        }

        public void Unprotect()
        {
            CheckState();

            if (_isProtected)
            {
                lock (_Lock)
                {
                    Unprotect(_protectedValue);
                    // Decryption is done in place first, then the marker is searched to drop the
                    // padding, and the padded plaintext is wiped.
                    byte[] wrappedValue = _protectedValue;
                    _protectedValue = UnwrapData(wrappedValue);
                    if (wrappedValue != _protectedValue)
                        Wipe(wrappedValue);
                    _isProtected = false;
                }
            }
        }

        public void Protect()
        {
            CheckState();

            if (!_isProtected)
            {
                lock (_Lock)
                {
                    // ProtectedMemory needs a length that is a multiple of 16, hence the padding
                    // before encryption; the unpadded plaintext is wiped.
                    byte[] plainValue = _protectedValue;
                    _protectedValue = WrapData(plainValue);
                    Wipe(plainValue);
                    Protect(_protectedValue);
                    _isProtected = true;
                }
            }
        }

        private void CheckState()
        {
            if (_disposed)
            {
                throw new InvalidOperationException("ProtectedValue has been disposed.");
            }
        }

        // interface implementaions
        public void Dispose()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposing flag is ignored; both the finalizer and Dispose wipe the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Wipe(_protectedValue);
                _disposed = true;
            }
        }

        // conversion operators
        public static implicit operator ProtectedValue(string value)
        {
            return new ProtectedValue(Encoding.UTF8.GetBytes(value));
        }

        // internal methods
        private static byte[] WrapData(byte[] data)
        {
            int blockSize = 16; //The size for the cipher function
            int numOfBlocks = 0;

            // Room for the data plus the two marker bytes, rounded up to 16. Example: 14 bytes
            // need 16, giving one block; 15 bytes need 17, giving two blocks of 32.
            numOfBlocks = (data.Length + 2) % blockSize > 0 ? ((data.Length + 2) / blockSize) + 1: (data.Length + 2) / blockSize;
			byte[] padding = new byte[numOfBlocks * blockSize];
            // The tail after the marker is random and holds no zero, so equal values do not give
            // equal padded buffers and the marker is the last pair of zeros.
            using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
                rng.GetNonZeroBytes(padding);
            Array.Copy(data, 0, padding, 0, data.Length);
            padding[data.Length] = _StartMark;
            padding[data.Length + 1] = _StartMark;

            return padding;
        }

        /// <summary>
        /// Data is everything before the last pair of zero bytes, the marker, since the random tail
        /// after it holds no zero.
        /// </summary>
        private static byte[] UnwrapData(byte[] wrappedData)
        {
            byte[] unwrapedData = null;
            int arrayStart = 0;
            int actualDataLenght = -1;
            for (int idx = wrappedData.Length - 1; idx >= 0; idx--)
            {
                if (idx < wrappedData.Length - 1)
                {
                    if ((_StartMark == wrappedData[idx]) && (_StartMark == wrappedData[idx + 1]))
                    {
                        actualDataLenght = idx;
                        break;
                    }
                }
            }
            if (actualDataLenght > -1)
            {
                unwrapedData = new byte[actualDataLenght];
                Array.Copy(wrappedData, arrayStart, unwrapedData, 0, unwrapedData.Length);
            }
            else
            {
                // With no marker found the whole buffer is returned unchanged.
                unwrapedData = wrappedData;
            }
            if (null == unwrapedData)
            {
                throw new Exception("Unable to unwrap protected data.");
            }
            return unwrapedData;
        }

        private static int GetStartIndex(byte[] wrappedData)
        {
            int startIdx = -1;
            for (int idx = 0; idx  < wrappedData.Length; idx++)
            {
                if (idx < wrappedData.Length - 1)
                {
                    if ((_StartMark == wrappedData[idx]) && (_StartMark == wrappedData[idx + 1]))
                    {
                        startIdx = idx + 2;
                        break;
                    }
                }
            }
            return startIdx;
        }

        private static void Protect(byte[] data)
        {
            ProtectedMemory.Protect(data, MemoryProtectionScope.SameProcess);
        }

        private static void Unprotect(byte[] data)
        {
            ProtectedMemory.Unprotect(data, MemoryProtectionScope.SameProcess);
        }

        private static void Wipe(byte[] data)
        {
            if (null == data)
            {
                return;
            }
            // Overwrites with random bytes rather than zeros; the array reference itself is kept.
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(data);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PelreTia.Security.SmartCards.Internals;

namespace PelreTia.Security.SmartCards
{
    public class SmartCardReaderDisplayPoperties
    {
        public int CharactersPerRow { get; private set; }
        public int Rows { get; private set; }

        internal SmartCardReaderDisplayPoperties(int charactersPerRow, int rows)
        {
            CharactersPerRow = charactersPerRow;
            Rows = rows;
        }
    }

    /// <summary>
    /// The PC/SC part 10 features of a reader (display and keypad), sent as control codes through
    /// the manager.
    /// </summary>
    public sealed class SmartCardReader
    {
        const int WriteDisplayHeaderLength = 7;

        readonly string _ReaderName;
        readonly SmartCardManager _Manager;
        Dictionary<SmartCardReaderFeature, uint> _FeatureControlCodes;

        internal SmartCardReader(string readerName, SmartCardManager manager)
        {
            _ReaderName = readerName;
            _Manager = manager;
        }

        public SmartCardReaderFeature[] GetSupportedFeatureList()
        {
            return GetFeatureControlCodes().Keys.ToArray();
        }

        public SmartCardReaderDisplayPoperties GetDisplayProperties()
        {
            using (var result = _Manager.SendPCSCControlCodeToReader(_ReaderName, GetControlCode(SmartCardReaderFeature.FEATURE_IFD_DISPLAY_PROPERTIES), WinApiSafeHandle.Zero))
            {
                var properties = (DISPLAY_PROPERTIES_STRUCTURE)Marshal.PtrToStructure(result.DataHandle.DangerousGetHandle(), typeof(DISPLAY_PROPERTIES_STRUCTURE));
                return new SmartCardReaderDisplayPoperties(properties.wLcdMaxCharacters, properties.wLcdMaxLines);
            }
        }

        /// <summary>
        /// Shows each line on its own row of the display, from the first column.
        /// </summary>
        public void DisplayText(string[] lines, int timeout)
        {
            for (int row = 0; row < lines.Length; row++)
            {
                WriteDisplay(lines[row], row, timeout);
            }
        }

        /// <summary>
        /// Waits for a key at the given position; returns its character code, or 0 when no key was
        /// pressed in time.
        /// </summary>
        public int ReadKey(ReadKeyMode mode, int row, int column, int timeout)
        {
            var getKey = new GET_KEY { wWaitTime = ToWaitTime(timeout), bMode = (byte)mode, bPosX = (byte)column, bPosY = (byte)row };
            using (var input = ToHandle(getKey, Marshal.SizeOf(typeof(GET_KEY))))
            using (var result = _Manager.SendPCSCControlCodeToReader(_ReaderName, GetControlCode(SmartCardReaderFeature.FEATURE_GET_KEY), input))
            {
                return result.Size == 0 ? 0 : result.DataHandle.GetBytes(1)[0];
            }
        }

        /// <summary>
        /// Clears every row of the display.
        /// </summary>
        public void ResetDisplay()
        {
            var properties = GetDisplayProperties();
            for (int row = 0; row < properties.Rows; row++)
            {
                WriteDisplay(new string(' ', properties.CharactersPerRow), row, 0);
            }
        }

        void WriteDisplay(string text, int row, int displayTime)
        {
            var textBytes = new byte[256];
            int length = Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, 255), textBytes, 0);
            var writeDisplay = new WRITE_DISPLAY_STRUCTURE { wDisplayTime = ToWaitTime(displayTime), bPosX = 0, bPosY = (byte)row, bStringLength = (byte)length, bString = textBytes };
            using (var input = ToHandle(writeDisplay, WriteDisplayHeaderLength + length))
            using (_Manager.SendPCSCControlCodeToReader(_ReaderName, GetControlCode(SmartCardReaderFeature.FEATURE_WRITE_DISPLAY), input, false))
            {
            }
        }

        static ushort ToWaitTime(int timeout)
        {
            return (ushort)Math.Max(0, Math.Min(timeout, ushort.MaxValue));
        }

        static WinApiSafeHandle ToHandle(object structure, int dataLength)
        {
            var handle = new WinApiSafeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(structure)), dataLength);
            Marshal.StructureToPtr(structure, handle.DangerousGetHandle(), false);
            return handle;
        }

        uint GetControlCode(SmartCardReaderFeature feature)
        {
            uint controlCode;
            if (!GetFeatureControlCodes().TryGetValue(feature, out controlCode))
                throw new FeatureNotSupportedByReaderException(_ReaderName);
            return controlCode;
        }

        /// <summary>
        /// The GET_FEATURE_REQUEST answer is a list of TLVs: the feature tag, the length (4) and the
        /// control code in big-endian order. A reader's features don't change, so it is asked once.
        /// </summary>
        Dictionary<SmartCardReaderFeature, uint> GetFeatureControlCodes()
        {
            if (_FeatureControlCodes == null)
            {
                byte[] tlvs = _Manager.GetReaderSupportedFeaturesControlCodes(_ReaderName);
                var controlCodes = new Dictionary<SmartCardReaderFeature, uint>();
                for (int i = 0; i + 6 <= tlvs.Length; i += 2 + tlvs[i + 1])
                {
                    controlCodes[(SmartCardReaderFeature)tlvs[i]] = (uint)(tlvs[i + 2] << 24 | tlvs[i + 3] << 16 | tlvs[i + 4] << 8 | tlvs[i + 5]);
                }
                _FeatureControlCodes = controlCodes;
            }
            return _FeatureControlCodes;
        }
    }
}

/*
 * Shows a prompt on the display of a PIN-pad smart card reader and returns the one key the user
 * presses, as text. GetResponse first requires exactly one reader holding a card whose ATR matches
 * the accepted table, checked through Helper.DistinguishATR. It then requires display and keypad
 * support and splits the prompt into lines that fit the display. Next it places the key cursor
 * just after the text, shows the text, reads a key within the timeout and always resets the
 * display. Reader problems, a wrong card count, an unfitting prompt or a key timeout are all
 * thrown as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreTia.Security.SmartCards;

namespace Welteria.Client
{
    internal class PromptForResponse
    {
        /// <summary>
        /// In seconds. The constructor turns it into milliseconds.
        /// </summary>
        private const int DEFAULT_TIMEOUT_FOR_RESPONSE = 60; // 60sec or 1min.
        /// <summary>
        /// Holds milliseconds. The Timeout setter stores its value unchanged, unlike the
        /// constructor, which multiplies seconds by 1000.
        /// </summary>
        private int _Timeout;
        public int Timeout
        {
            get { return _Timeout; }
            set { _Timeout = value; }
        }

        public PromptForResponse() : this(DEFAULT_TIMEOUT_FOR_RESPONSE)
        {
        }

        public PromptForResponse(int timeout)
        {
            // For example, 30 becomes 30000 ms, used for both the display and the key wait.
            _Timeout = timeout * 1000; // convert to milisec.
        }

        public string GetResponse(string promptText)
        {
            int keyPressed = -1;
            // Exactly one reader with an accepted card is allowed. More than one throws
            // IncorrectNumberOfEIDCardsException (TooMany), and none throws
            // eIDCardNotFoundException.
            string[] cardsWithRightsReaders = GetReadersWithRightCards();
            if (1 < cardsWithRightsReaders.Length)
            {
                throw new IncorrectNumberOfEIDCardsException(NumberOfEIDCardsDetectedErrorCode.TooMany
                                                                , cardsWithRightsReaders.Length
                                                                , @"Too many valid EID cards found. Number of valid EID cards: " + cardsWithRightsReaders.Length);
            }
            else
            {
                if (0 == cardsWithRightsReaders.Length)
                {
                    throw new eIDCardNotFoundException();
                }
            }
            var cardManager = SmartCardManager.GetManager();
            SmartCardReader reader = cardManager.GetReader(cardsWithRightsReaders[0]);
            SmartCard card = cardManager.GetCard(cardsWithRightsReaders[0]);

            // verify reader features:
            bool requiredFeaturesSupported = false;
            try
            {
                // Display, KeyPad and KeyPadEntry must all be present. A reader that cannot report
                // its features is turned into the same FeaturesNotSuportedByReaderException as a
                // reader that lacks one.
                SmartCardReaderFeature[] allAvailableFeatures = reader.GetSupportedFeatureList();
                requiredFeaturesSupported = allAvailableFeatures.Contains(SmartCardReaderFeature.Display)
                          && allAvailableFeatures.Contains(SmartCardReaderFeature.KeyPad)
                          && allAvailableFeatures.Contains(SmartCardReaderFeature.KeyPadEntry);
            }
            catch (FeatureNotSupportedByReaderException fnsex)
            {
                throw new FeaturesNotSuportedByReaderException(fnsex.ReaderName, fnsex.Message);
            }
            if (!requiredFeaturesSupported)
            {
                throw new FeaturesNotSuportedByReaderException(cardsWithRightsReaders[0], string.Format(@"Card reader '{0}' does not support required features.", cardsWithRightsReaders[0]));
            }
            SmartCardReaderDisplayPoperties dispProp = reader.GetDisplayProperties();
            int imaginaryDisplayX = dispProp.CharactersPerRow;
            int imaginaryDisplayY = dispProp.Rows;
            // Throws if the prompt has more lines than rows, or a line longer than the columns.
            string[] challengeToDisplay = ParsePromptText(promptText, imaginaryDisplayY, imaginaryDisplayX);
            int selectPositionRowOnDesktopDisplay = 0;
            int selectPositionColOnDesktopDisplay = 0;

            // Puts the key-entry cursor just after the last text. Example: on a 16-column display
            // a last line of 15 characters puts it at column 15 of that row, and a last line of 16
            // at column 0 of the next row.
            if ((challengeToDisplay.Length < imaginaryDisplayY + 1)
             && ((challengeToDisplay[challengeToDisplay.Length - 1].Length == imaginaryDisplayX)))
            {
                // The next row always exists here. When the text fills every row, ParsePromptText
                // has already kept the last line below full width, so this branch is only reached
                // with fewer lines than rows.
                selectPositionRowOnDesktopDisplay = (challengeToDisplay.Length - 1) + 1; //Zero based offset.
                selectPositionColOnDesktopDisplay = 0;
            }
            else
            {
                if (challengeToDisplay[challengeToDisplay.Length - 1].Length - 1 < imaginaryDisplayX)
                {
                    selectPositionRowOnDesktopDisplay = challengeToDisplay.Length - 1;
                    // The column equals the last line's length. For example, a last line "PIN:"
                    // puts the cursor at column 4.
                    selectPositionColOnDesktopDisplay = (challengeToDisplay[challengeToDisplay.Length - 1].Length - 1) + 1;
                }
                else
                {
                    throw new IncorrectChallengeFormatException(ChallengeFormatErrorCode.TooManyCharactersPerLine, imaginaryDisplayX, imaginaryDisplayY, string.Format(@"Chalenge has a too long line on the last availible row for card reader '{0}'.", promptText));
                }
            }
            try
            {
                // The finally block resets the display even when showing text or reading the key
                // throws.
                reader.DisplayText(challengeToDisplay, _Timeout);
                keyPressed = reader.ReadKey(ReadKeyMode.GraphicalString, selectPositionRowOnDesktopDisplay, selectPositionColOnDesktopDisplay, _Timeout);
      
            }
            finally
            {
                reader.ResetDisplay();
            }
            if (keyPressed == 0) // Timeout on keystroke input
                throw new TimeoutException("Timeout during card reader response input");
            // Any key code not mapped in ReadKeyResulsToString comes back as an empty string.
            return ReadKeyResulsToString(keyPressed);
        }

        #region Private definitions
        /// <summary>
        /// Pairs a dash-separated mask with the expected ATR written without separators, in the
        /// form DistinguishATR needs.
        /// </summary>
        private struct AtrData
        {
            public string ATRMask;
            public string Atr;
        }

        private enum SmartCardType
        {
            UNKNOWN,
            eID
        }
        #endregion

        #region private constants
        #region Accepted cards definitions.
        //The mask string contains 2 characters for each byte of ATR (each byte is separated by dash).
        //'f' character means that this character will be used for comparing an ATR. 
        //Any other character means that this character will not be used.
        static Dictionary<SmartCardType, AtrData> _AceptedATRs = new Dictionary<SmartCardType, AtrData>()
        {
            {
                SmartCardType.eID, new AtrData()
                {
                    ATRMask = @"ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff-ff",
                    Atr = @"3BDF18008131FE580031B964050E010073B401D300000022"
                }
            }
        };
        #endregion
        #endregion

        /// <summary>
        /// Checks every available reader. A reader is kept only if a card is present and its ATR
        /// matches an accepted entry.
        /// </summary>
        private string[] GetReadersWithRightCards()
        {
            List<string> result = new List<string>();
            var cardManager = SmartCardManager.GetManager();
            string[] readers = cardManager.GetAvailableReaders();
            foreach (string reader in readers)
            {
                if (cardManager.CheckIfCardPresent(reader))
                {
                    SmartCardReader cardReader = cardManager.GetReader(reader);
                    SmartCard card = cardManager.GetCard(reader);
                    if (CheckCardATRForResponse(card.ATR))
                    {
                        result.Add(reader);
                    }
                }
            }
            return result.ToArray();
        }

        private string[] ParsePromptText(string promptText, int numberOfRows, int numberOfCharacters)
        {
            // Each CR or LF character is a separator, and empty entries are dropped. So "\r\n"
            // does not make blank lines, and blank lines in the prompt disappear. An empty prompt
            // gives no lines, and the last-line check below then throws IndexOutOfRangeException.
            string[] lines = promptText.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length > numberOfRows)
            {
                throw new IncorrectChallengeFormatException(ChallengeFormatErrorCode.TooManyCharactersPerLine, numberOfCharacters, numberOfRows, string.Format(@"Chalenge has too many lines for card reader '{0}'.", promptText));
            }
            foreach (string str in lines)
            {
                if (str.Length > numberOfCharacters)
                {
                    throw new IncorrectChallengeFormatException(ChallengeFormatErrorCode.TooManyCharactersPerLine, numberOfCharacters, numberOfRows, string.Format(@"Chalenge has too long lines for card reader '{0}'.", promptText));
                }
            }
            // When the text uses every row, the last line must leave one free column for the
            // key-entry cursor. On a 2x16 display, two lines with a 16-character last line are
            // rejected, but 15 characters pass.
            if ((lines[lines.Length - 1].Length > numberOfCharacters - 1) && (lines.Length >= numberOfRows))
            {
                throw new IncorrectChallengeFormatException(ChallengeFormatErrorCode.TooManyCharactersPerLine, numberOfCharacters, numberOfRows, string.Format(@"Chalenge has a too long line on the last availible row for card reader '{0}'.", promptText));
            }
            return lines;
        }

        /// <summary>
        /// True as soon as any accepted entry matches.
        /// </summary>
        private bool CheckCardATRForResponse(string cardATR)
        {
            bool retVal = false;
            foreach (var pair in _AceptedATRs)
            {
                if (Helper.DistinguishATR(cardATR, pair.Value.ATRMask, pair.Value.Atr))
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Maps ReadKeyResuls digit codes to "0"-"9", and OK and Cancel to their names. Anything
        /// else, such as a timeout code, gives "".
        /// </summary>
        private string ReadKeyResulsToString(int key)
        {
            string retVal = "";
            switch (key)
            {
                case (int)ReadKeyResuls.Zero:
                    retVal = "0";
                    break;
                case (int)ReadKeyResuls.One:
                    retVal = "1";
                    break;
                case (int)ReadKeyResuls.Two:
                    retVal = "2";
                    break;
                case (int)ReadKeyResuls.Three:
                    retVal = "3";
                    break;
                case (int)ReadKeyResuls.Four:
                    retVal = "4";
                    break;
                case (int)ReadKeyResuls.Five:
                    retVal = "5";
                    break;
                case (int)ReadKeyResuls.Six:
                    retVal = "6";
                    break;
                case (int)ReadKeyResuls.Seven:
                    retVal = "7";
                    break;
                case (int)ReadKeyResuls.Eight:
                    retVal = "8";
                    break;
                case (int)ReadKeyResuls.Nine:
                    retVal = "9";
                    break;
                case (int)ReadKeyResuls.OK:
                    retVal = "OK";
                    break;
                case (int)ReadKeyResuls.Cancel:
                    retVal = "Cancel";
                    break;
                default:
                    break;
            }
            return retVal;
        }
    }
}

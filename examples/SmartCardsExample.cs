/*
 * Walks each reader the smart card manager reports and prints whether a card is present, its ATR
 * and names, and, for an introduced card, the subject and thumbprint of each available
 * certificate.
 */
using System;
using PelreTia.Security.SmartCards;

namespace Examples
{
    /// <summary>
    /// Lists the readers, the card in each with its ATR and names, and the card's certificates.
    /// </summary>
    static class SmartCardsExample
    {
        public static void Run(string[] args)
        {
            var manager = SmartCardManager.GetManager();
            foreach (string reader in manager.GetAvailableReaders())
            {
                Console.WriteLine("reader: " + reader);
                if (!manager.CheckIfCardPresent(reader))
                {
                    Console.WriteLine("  no card");
                    // Skips GetCard for an empty reader and moves to the next one.
                    continue;
                }
                // The card is disposed at the end of each reader's pass, before the next reader is
                // opened.
                using (SmartCard card = manager.GetCard(reader))
                {
                    Console.WriteLine("  card ATR: " + card.ATR);
                    // Names may be null; the empty array prints nothing after the label where
                    // string.Join would throw ArgumentNullException.
                    Console.WriteLine("  card names: " + string.Join(", ", card.Names ?? new string[0]));
                    // Certificates are listed only for an introduced card; otherwise only the ATR
                    // and names appear.
                    if (card.IsIntroduced)
                        foreach (var certificate in card.GetAvailableCertificates())
                            Console.WriteLine("  certificate: " + certificate.Subject + " (" + certificate.Thumbprint + ")");
                }
            }
        }
    }
}

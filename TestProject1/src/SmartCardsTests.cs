using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using PelreTia.Security.SmartCards;

namespace TestProject1
{
    /// <summary>
    /// The smart card library on the smart card stand-in (stubs/smartcard): a PIN-pad reader with the
    /// health professional card and an empty reader.
    /// </summary>
    [TestClass]
    public class SmartCardsTests
    {
        internal const string PinPadReader = "Stub PinPad Reader 0";
        internal const string EmptyReader = "Stub Reader 1";
        internal const string CardAtr = "3B-DF-18-00-81-31-FE-58-00-31-B9-64-05-0E-01-00-73-B4-01-D3-00-00-00-22";

        internal static string ReadersRoot
        {
            get { return Environment.GetEnvironmentVariable("SMARTCARD_STUB_ROOT"); }
        }

        internal static string ReaderFolder(string reader)
        {
            return Path.Combine(ReadersRoot, reader);
        }

        /// <summary>
        /// Takes the card out of a reader (or puts it back) and waits until the manager has seen it.
        /// </summary>
        internal static void MoveCard(string reader, bool insert)
        {
            string card = Path.Combine(ReaderFolder(reader), "card"), away = card + ".out";
            if (insert) Directory.Move(away, card); else Directory.Move(card, away);
            var manager = SmartCardManager.GetManager();
            WaitUntil(() => manager.CheckIfCardPresent(reader) == insert);
            Assert.AreEqual(insert, manager.CheckIfCardPresent(reader));
        }

        /// <summary>
        /// Waits up to ten seconds for the stand-in's change to reach the manager's watcher.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [TestMethod]
        public void ListsReadersAndCardPresence()
        {
            var manager = SmartCardManager.GetManager();
            CollectionAssert.AreEqual(new[] { PinPadReader, EmptyReader }, manager.GetAvailableReaders());
            Assert.IsTrue(manager.IsSmartcardReaderPresent);
            Assert.IsTrue(manager.IsSmartcardPresent);
            Assert.IsTrue(manager.CheckIfCardPresent(PinPadReader));
            Assert.IsFalse(manager.CheckIfCardPresent(EmptyReader));
        }

        [TestMethod]
        public void GetsCardWithAtrAndNamesAndFindsItByAtr()
        {
            var manager = SmartCardManager.GetManager();
            using (var card = manager.GetCard(PinPadReader))
            {
                Assert.AreEqual(CardAtr, card.ATR);
                CollectionAssert.AreEqual(new[] { "Stub eHealth Card" }, card.Names);
                Assert.IsTrue(card.IsIntroduced);
            }
            var found = manager.FindCard(CardAtr.ToLowerInvariant(), "FF FF FF");
            Assert.AreEqual(1, found.Length);
            Assert.AreEqual(PinPadReader, found[0].Reader);
            Assert.AreEqual(0, manager.FindCard("3B-00", null).Length);
        }

        [TestMethod]
        public void CardCertificatesCarryTheCardKeyThatSigns()
        {
            using (var card = SmartCardManager.GetManager().GetCard(PinPadReader))
            {
                var certificates = card.GetAvailableCertificates();
                Assert.AreEqual(3, certificates.Length);
                var data = new byte[] { 1, 2, 3 };
                foreach (var certificate in certificates)
                {
                    Assert.AreEqual(PinPadReader, certificate.ReaderName);
                    Assert.AreEqual(CardAtr, certificate.CardAtr);
                    StringAssert.Contains(certificate.Subject, "OU=Zdravotnicky pracovnik, O=NCZI, C=SK");
                    var signed = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(data));
                    signed.ComputeSignature(new System.Security.Cryptography.Pkcs.CmsSigner(certificate));
                    signed.CheckSignature(true);
                }
            }
        }

        [TestMethod]
        public void ReadsCardIdentifier()
        {
            using (var card = SmartCardManager.GetManager().GetCard(PinPadReader))
            {
                Assert.AreEqual("00-11-22-33-44-55-66-77-88-99-AA-BB-CC-DD-EE-FF", BitConverter.ToString(card.CardIdentifier));
            }
        }

        [TestMethod]
        public void RaisesEjectedAndInsertedWhenCardIsTakenOutAndPutBack()
        {
            var manager = SmartCardManager.GetManager();
            var ejected = new ManualResetEventSlim();
            var inserted = new ManualResetEventSlim();
            var cardEjected = new ManualResetEventSlim();
            SmartcardReaderStateChangeHandler handler = (sender, args) =>
            {
                if (args.ReaderName != PinPadReader) return;
                if (args.State == ReaderState.CardEjected) ejected.Set();
                if (args.State == ReaderState.CardInserted && args.SmartCardIdentifier == CardAtr) inserted.Set();
            };
            manager.ReaderStateChanged += handler;
            using (var card = manager.GetCard(PinPadReader))
            {
                card.Ejected += (sender, args) => cardEjected.Set();
                try
                {
                    MoveCard(PinPadReader, false);
                    Assert.IsTrue(ejected.Wait(10000));
                    Assert.IsTrue(cardEjected.Wait(10000));
                    Assert.IsTrue(card.IsEjected);
                }
                finally
                {
                    MoveCard(PinPadReader, true);
                }
                Assert.IsTrue(inserted.Wait(10000));
            }
            manager.ReaderStateChanged -= handler;
        }

        [TestMethod]
        public void DrivesDisplayAndKeypadOfPinPadReader()
        {
            var reader = SmartCardManager.GetManager().GetReader(PinPadReader);
            string display = Path.Combine(ReaderFolder(PinPadReader), "display");
            string keys = Path.Combine(ReaderFolder(PinPadReader), "keys");
            File.Delete(display);
            File.WriteAllText(keys, "7\r");

            var features = reader.GetSupportedFeatureList();
            CollectionAssert.IsSubsetOf(new[] { SmartCardReaderFeature.Display, SmartCardReaderFeature.KeyPad, SmartCardReaderFeature.KeyPadEntry }, features);
            var properties = reader.GetDisplayProperties();
            Assert.AreEqual(16, properties.CharactersPerRow);
            Assert.AreEqual(2, properties.Rows);

            reader.DisplayText(new[] { "Challenge", "Press 7:" }, 1000);
            Assert.AreEqual('7', reader.ReadKey(ReadKeyMode.GraphicalString, 1, 8, 1000));
            Assert.AreEqual((int)ReadKeyResuls.OK, reader.ReadKey(ReadKeyMode.AsIs, 1, 8, 1000));
            Assert.AreEqual(0, reader.ReadKey(ReadKeyMode.AsIs, 1, 8, 1000), "no key left: a time-out");
            reader.ResetDisplay();

            var blank = new string(' ', 16);
            CollectionAssert.AreEqual(new[] { "0 0 Challenge", "1 0 Press 7:", "0 0 " + blank, "1 0 " + blank }, File.ReadAllLines(display));
        }

        [TestMethod]
        public void ThrowsWhenNoReadersOrReaderUnknown()
        {
            var manager = SmartCardManager.GetManager();
            Assert.ThrowsException<SmartCardReaderNotFoundException>(() => manager.CheckIfCardPresent("No Such Reader"));
            Assert.ThrowsException<NotImplementedException>(() => manager.FindCard(CardAtr, "FF-00"));
            Assert.IsNull(typeof(SmartCardManager).GetMethod("GetCryptoServiceProviderByCardName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(manager, new object[] { "No Such Card" }));
            string away = ReadersRoot + ".away";
            Directory.Move(ReadersRoot, away);
            try
            {
                Assert.ThrowsException<NoSmartcardReadersException>(() => manager.GetAvailableReaders());
            }
            finally
            {
                Directory.Move(away, ReadersRoot);
            }
        }

        /// <summary>
        /// A UI thread busy in Dispose never runs what is posted to its synchronization context.
        /// </summary>
        sealed class BusyUiThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) { }
        }

        [TestMethod]
        public void DisposeReturnsOnBusyUiThreadAndNextManagerWorks()
        {
            SmartCardManager disposed = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BusyUiThreadContext());
                SmartCardManager.GetManager().Dispose();
                disposed = SmartCardManager.GetManager();
                disposed.Dispose();
            }) { IsBackground = true };
            thread.Start();
            Assert.IsTrue(thread.Join(20000), "Dispose returns");
            var manager = SmartCardManager.GetManager();
            Assert.AreNotSame(disposed, manager);
            Assert.IsTrue(manager.IsSmartcardPresent);
            MoveCard(PinPadReader, false);
            MoveCard(PinPadReader, true);
        }

        [TestMethod]
        public void UnknownCardInReaderWithoutPinPadFeatures()
        {
            string card = Path.Combine(ReaderFolder(EmptyReader), "card");
            Directory.CreateDirectory(card + ".out");
            File.WriteAllText(Path.Combine(card + ".out", "atr"), "3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A");
            MoveCard(EmptyReader, true);
            try
            {
                var manager = SmartCardManager.GetManager();
                using (var unknown = manager.GetCard(EmptyReader))
                {
                    Assert.IsFalse(unknown.IsIntroduced);
                    Assert.ThrowsException<UnknownSmartCardException>(() => unknown.GetAvailableCertificates());
                }
                var reader = manager.GetReader(EmptyReader);
                Assert.AreEqual(0, reader.GetSupportedFeatureList().Length);
                Assert.ThrowsException<FeatureNotSupportedByReaderException>(() => reader.GetDisplayProperties());
            }
            finally
            {
                MoveCard(EmptyReader, false);
                Directory.Delete(card + ".out", true);
            }
        }
    }
}
